namespace DraleVel.Types;

// A Tool: a mod that runs to completion (or its own cancellation) and reports how that happened, rather than sitting open in an editor region. The smaller dual to
// IEditorExtension's open loop. Implemented by a combined extension and descriptor, like IEditorExtension.
public interface IToolExtension : IExtensionModule
{
    // Whether this tool has a UI at all. Asked before ever calling Run.
    bool HasUi { get; }

    // Runs the tool with no existing content handle - the tool provides one itself (through CreateContent below) if its Run actually needs one, rather
    // than being handed one the way an editor is.
    void Run(IToolLaunchContext context);

    /// <summary>
    /// The tool-side counterpart of IEditorExtension.CreateContent. It takes the tool's launch
    /// context, the same type Run receives.
    /// </summary>
    PlatformHandleDto CreateContent(IToolLaunchContext context);

    // Whether this tool can be run at all right now, and (when it can't) why - asked before ever calling Run, so a host can refuse cleanly with a reason.
    // Null means the tool can run; any other string is shown to the user as-is. Defaults to null.
    string? WhyCannotRun(IToolLaunchContext context) => null;

    // The tool's icon: the bytes of an image file (png, jpg, ...), or null when it has none - the same contract IEditorExtension's `Icon` has, so a host
    // can show a Tool the same way it shows an editor.
    byte[]? Icon => null;

    // The media type of the icon image, or empty when none is given - the same contract IEditorExtension's has.
    string IconMediaType
    {
        // Empty by default, so a tool that overrides only Icon still reports no media type.
        get
        {
            return "";
        }
    }
}
