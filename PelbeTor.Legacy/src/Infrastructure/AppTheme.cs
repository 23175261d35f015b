namespace PelbeTor.Desktop.Infrastructure;

/// <summary>Selectable application theme.</summary>
public enum AppTheme
{
	/// <summary>Dark colour theme.</summary>
	Dark,

	/// <summary>Light colour theme.</summary>
	Light
}
