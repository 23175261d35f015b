/*
 * Converts between Project and ProjectDto by assigning the same fifteen properties one by one, in
 * each direction. The two methods mirror each other, so a round trip through both keeps every
 * listed property. A property added to either type but not to both initializers is silently left
 * at its default when converting.
 */
using DraleVel.Types;

namespace DraleVel.Extensions
{
    public static class ProjectDtoExtensions
    {
        /// <summary>
        /// Builds a new Project from the DTO's properties, with no validation or null checks of its
        /// own.
        /// </summary>
        public static Project ToProject(this ProjectDto dto) => new ()
        {
            Name = dto.Name,
            ParentFolder = dto.ParentFolder,
            ProjectFolder = dto.ProjectFolder,
            Type = dto.Type,
            SerializerId = dto.SerializerId,
            SerializerName = dto.SerializerName,
            SerializerPath = dto.SerializerPath,
            SerializerDisplayName = dto.SerializerDisplayName,
            RomSize = dto.RomSize,
            Rom = dto.Rom,
            Description = dto.Description,
            Author = dto.Author,
            CreatedDate = dto.CreatedDate,
            LastEditedDate = dto.LastEditedDate,
            Link = dto.Link,
        };

        /// <summary>
        /// Reverse of ToProject; keep its property list identical to the one above.
        /// </summary>
        public static ProjectDto FromProject(this Project project) => new ()
        {
            Name = project.Name,
            ParentFolder = project.ParentFolder,
            ProjectFolder = project.ProjectFolder,
            Type = project.Type,
            SerializerId = project.SerializerId,
            SerializerName = project.SerializerName,
            SerializerPath = project.SerializerPath,
            SerializerDisplayName = project.SerializerDisplayName,
            RomSize = project.RomSize,
            Rom = project.Rom,
            Description = project.Description,
            Author = project.Author,
            CreatedDate = project.CreatedDate,
            LastEditedDate = project.LastEditedDate,
            Link = project.Link,
        };
    }
}
