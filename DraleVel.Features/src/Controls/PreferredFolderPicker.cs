/*
 * Turns the active preferred folder saved in app settings for a kind into a start location for a
 * storage picker, giving null when no kind is given.
 */
using Avalonia.Platform.Storage;
using DraleVel.Models;
using DraleVel.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DraleVel.Controls
{
    public static class PreferredFolderPicker
    {
        public static async Task<IStorageFolder?> GetStartLocationAsync(
            IStorageProvider storageProvider, PreferredFolderKind? kind)
        {
            if (kind is not { } value) return null;
            try
            {
                // Settings are loaded again on each call, and a folder that is unset or no longer
                // exists on disk yields null.
                if (AppSettingsService.Load().GetActivePreferredFolder(value) is not { } folder
                    || !Directory.Exists(folder)) return null;
                return await storageProvider.TryGetFolderFromPathAsync(folder);
            }
            catch (Exception)
            {
                // Any exception, from loading the settings or resolving the path, also yields
                // null.
                return null;
            }
        }
    }
}
