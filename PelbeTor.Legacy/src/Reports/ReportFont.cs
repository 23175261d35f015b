namespace PelbeTor.Desktop.Reports;

/// <summary>Font id used in report styles.</summary>
internal enum ReportFont
{
	/// <summary>Normal text font.</summary>
	Regular,

	/// <summary>Bold text font.</summary>
	Bold,

	/// <summary>Monospace font.</summary>
	Mono,

	/// <summary>Symbol font.</summary>
	Symbol
}
