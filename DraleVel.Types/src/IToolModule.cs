/*
 * Defines three accepted-result states and the launch contexts for tools and editors; both expose
 * project, data and settings and finish through Complete, and editors also receive the ROM bytes.
 */
namespace DraleVel.Types;

public enum AcceptedResult
{
    Saved,
    SavedAndApplied,
    Cancelled,
}

public interface IToolLaunchContext
{
    Project Project { get; }
    ProjectData Data { get; }
    void ShowToast(string message);
    IExtensionSettings Settings { get; }
    bool TryBuildWorkingRom(out string message);
    void Complete(ToolResult result);
}

public interface IEditorLaunchContext
{
    Project Project { get; }
    ProjectData Data { get; }
    byte[] Rom { get; }
    IExtensionSettings Settings { get; }
    void Complete(EditorResult result);
}
