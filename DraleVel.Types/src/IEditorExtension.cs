using System.Collections.Generic;

namespace DraleVel.Types;

// Implemented by a combined extension and descriptor: real, instanced content that lives in the host's editor region while it exists.
public interface IEditorExtension : IExtensionModule
{
    /// <summary>
    /// Returns the editor's content as a native handle, which the host places in its editor region.
    /// </summary>
    PlatformHandleDto CreateContent(IEditorLaunchContext context);

    // The editor's icon: the bytes of an image file (png, jpg, ...), or null when it has none.
    byte[]? Icon => null;

    // The media type of the icon image, or empty when none is given.
    string IconMediaType
    {
        // The default reports no media type, matching the default null Icon.
        get
        {
            return "";
        }
    }

    // The entry actions this editor can be opened with in followup mode. Empty by default: the editor then opens without
    // followup parameters.
    IReadOnlyList<string> SupportedEntryActions => System.Array.Empty<string>();
}
