/*
 * Describes a chosen module by slot name, source path and extension id.
 */
using System.Text.Json.Serialization;

namespace DraleVel.Types;

public interface IModuleSelection
{
    [JsonIgnore] string SlotName { get; }
    string SourcePath { get; set; }
    Guid ExtensionId { get; set; }
}
