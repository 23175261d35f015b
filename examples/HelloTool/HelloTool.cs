using DraleVel.Types;

namespace HelloTool;

/// <summary>
/// A tool without UI: the landing page runs it headless, and it greets the open project through the host's toast.
/// </summary>
public sealed class HelloTool : IToolExtension
{
    public Guid ExtensionId { get; } = new("5f0c2a64-3f7e-4d4e-9a53-1d0f2b7c9e11");
    public string Name => "hellotool";
    public string DisplayName => "Hello Tool";
    public string Description => "Says hello to the open project.";

    public bool HasUi => false;

    public void Run(IToolLaunchContext context)
        => context.ShowToast($"Hello, {context.Project.Name}! The project has {context.Data.Editors.Count} editors.");

    public PlatformHandleDto CreateContent(IToolLaunchContext context)
        => throw new NotSupportedException("Hello Tool has no UI.");
}
