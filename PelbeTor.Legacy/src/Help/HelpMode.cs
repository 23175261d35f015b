namespace PelbeTor.Desktop.Help;

/// <summary>Selects which documentation set is displayed.</summary>
public enum HelpMode
{
	/// <summary>Step-by-step guide documents.</summary>
	Guide,

	/// <summary>Frequently asked questions documents.</summary>
	Faq
}
