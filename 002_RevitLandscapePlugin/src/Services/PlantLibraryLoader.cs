using System;
using System.IO;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Services
{
    public static class PlantLibraryLoader
    {
        private static PlantLibrary _cached;
        private static DateTime _cachedStamp;

        private static string LibraryPath() => PlantLibraryEditorService.GetLibraryJsonPath();

        public static PlantLibrary Load()
        {
            // Always reads the file and neither uses nor updates the cache.
            return PlantLibrary.LoadFromFile(LibraryPath());
        }

        /// <summary>Cached by file LastWriteTimeUtc so repeated calls don't re-read the library
        /// until the file changes. Treat the result as read-only — mutating it would affect every later call.</summary>
        public static PlantLibrary LoadCached()
        {
            string path = LibraryPath();
            // A missing file stamps as MinValue, so it is loaded once and not reloaded until the
            // file appears.
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            // The object cast forces a reference null check.
            if ((object)_cached == null || stamp != _cachedStamp)
            {
                _cached = PlantLibrary.LoadFromFile(path);
                // The stamp is set only after a successful load.
                _cachedStamp = stamp;
            }
            return _cached;
        }
    }
}
