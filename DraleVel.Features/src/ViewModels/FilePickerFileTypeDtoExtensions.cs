using Avalonia.Platform.Storage;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>Turns the extension contract's picker file types into Avalonia's.</summary>
public static class FilePickerFileTypeDtoExtensions
{
    public static FilePickerFileType FromDto(this FilePickerFileTypeDto dto) => new(dto.Name)
    {
        Patterns = dto.Patterns,
        MimeTypes = dto.MimeTypes,
        AppleUniformTypeIdentifiers = dto.AppleUniformTypeIdentifiers,
    };
}
