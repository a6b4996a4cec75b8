using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WelroVia.Desktop.Cloud;

/// <summary>Farms you have recently opened, kept on this PC so the picker can show them.</summary>
internal static class MyFarmsHistory
{
    /// <summary>
    /// Entries go to and from JSON through these public setters, so renaming a property drops that
    /// value from files already saved.
    /// </summary>
    internal sealed class Entry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FarmId { get; set; }
        public string FarmName { get; set; }
        public string Role { get; set; }
        /// <summary>The folder on this PC the farm's project was kept in, when there is one.</summary>
        public string Directory { get; set; }
    }

    private static string FilePath => Path.Combine(AppState.DataFolder, "recent-farms.json");

    public static List<Entry> Recent()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? new List<Entry>();
        }
        catch (Exception) { }
        return new List<Entry>();
    }

    /// <summary>
    /// The project of a farm kept in its folder: the one named after it, or after its site id as the
    /// farm's phone copy is (CacheFile), else the newest one there linked to that site, else the
    /// newest one there; null when the folder holds none.
    /// </summary>
    public static string ProjectIn(string directory, string name, string id)
    {
        var files = new DirectoryInfo(directory).GetFiles("*.welrovia").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
        return new[] { name, id }.Select(n => Path.Combine(directory, n + ".welrovia")).FirstOrDefault(File.Exists)
            ?? files.FirstOrDefault(f => SiteOf(f.FullName) == id)?.FullName
            ?? files.FirstOrDefault()?.FullName;
    }

    /// <summary>The site a project file is linked to; none for a file that can't be read.</summary>
    private static string SiteOf(string file)
    {
        try { return RevitLandscapePlugin.Core.Project.WelroViaProject.Load(file).Cloud?.SiteId; }
        catch (Exception) { return null; }
    }

    public static void Add(string id, string name, string farmId, string farmName, string role, string directory = null)
    {
        // Any older entry with the same Id is dropped, so reopening a farm moves it to the front
        // instead of listing it twice. Its folder is kept unless a new one is given.
        var recent = Recent();
        directory ??= recent.FirstOrDefault(e => e.Id == id)?.Directory;
        var list = recent.Where(e => e.Id != id).ToList();
        list.Insert(0, new Entry { Id = id, Name = name, FarmId = farmId, FarmName = farmName, Role = role, Directory = directory });
        try
        {
            Directory.CreateDirectory(AppState.DataFolder);
            // Only the eight newest are saved, and a failed write is ignored.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list.Take(8).ToList()));
        }
        catch (Exception) { }
    }
}
