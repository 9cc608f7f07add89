/*
 * Holds user preferences persisted as indented JSON in settings.json. Load records the file path
 * in a static field that every later Save uses, so Save does nothing before Load. Read and write
 * errors are swallowed, and a file that is missing or fails to read or parse yields defaults. The
 * recent-book helpers keep the list case-insensitively unique and save after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TeltaTra.Core.Networking;

namespace TeltaTra.App.Services;

public sealed class AppSettings
{
    public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");
    public string DeviceName { get; set; } = "";
    public List<string> RecentBooks { get; set; } = new();
    public string? LastBookPath { get; set; }
    public string? LastSaveFolder { get; set; }
    public bool NetworkEnabled { get; set; } = true;
    public int TransferPort { get; set; } = TransferService.DefaultPort;
    /// <summary>Where discovery is broadcast; 127.255.255.255 keeps it on this machine.</summary>
    public string BroadcastAddress { get; set; } = "255.255.255.255";
    public bool TapToSeekInPlayer { get; set; } = true;
    public bool FillDisplayInPlayer { get; set; }
    public double Volume { get; set; } = 1.0;

    /// <summary>
    /// Shared by all instances and set only by Load.
    /// </summary>
    private static string? _path;

    public static AppSettings Load(string appDataDir)
    {
        Directory.CreateDirectory(appDataDir);
        _path = Path.Combine(appDataDir, "settings.json");
        try
        {
            if (File.Exists(_path))
            {
                // A file containing the JSON literal null deserializes to null and falls through
                // to defaults.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path));
                if (loaded != null) return loaded;
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        if (_path == null) return;
        try { File.WriteAllText(_path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }

    public void RememberSaveFolder(string? filePath)
    {
        try
        {
            // A null path becomes an empty string, which ends in the early return or the catch.
            string? dir = Path.GetDirectoryName(Path.GetFullPath(filePath ?? ""));
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            LastSaveFolder = dir;
            Save();
        }
        catch { }
    }

    public void RemoveRecent(string path)
    {
        RecentBooks.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        // The last book falls back to the newest remaining entry, or to null when the list is
        // empty.
        if (string.Equals(LastBookPath, path, StringComparison.OrdinalIgnoreCase))
            LastBookPath = RecentBooks.FirstOrDefault();
        Save();
    }

    public void AddRecent(string path)
    {
        // Moves the path to the front without duplicates, then caps the list at ten; with ten
        // entries, adding a new one gives eleven and trims the oldest.
        RecentBooks.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentBooks.Insert(0, path);
        if (RecentBooks.Count > 10) RecentBooks.RemoveRange(10, RecentBooks.Count - 10);
        LastBookPath = path;
        Save();
    }
}
