/*
 * Pairs a project with its loaded data and tracks the last save time in UTC.
 */
using System;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.Models
{
    public class ProjectSession
    {
        public required Project Project { get; init; }
        public required ProjectData Data { get; init; }
        /// <summary>
        /// Calls the factory on every read instead of storing a result.
        /// </summary>
        public ISerializationExtension Serialization => SerializationExtensionFactory.Create(Project);
        public DateTime LastSaveTimestamp { get; set; } = DateTime.UtcNow;
    }
}
