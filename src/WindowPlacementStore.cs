/*
 * Persists window placement, the auto-preview flag and the last project path in one JSON settings
 * file, by default under local application data. Each save reads the whole file, replaces one
 * field through a `with` copy and rewrites the file, so the other values are kept. Load reads the
 * Window:* keys through Microsoft.Extensions.Configuration, while the other readers deserialize
 * TreeSongSettings directly. Read and write failures are swallowed and fall back to defaults.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace TreeSong;

public sealed class WindowPlacementStore
{
    private readonly string settingsPath;

    public WindowPlacementStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TreeSong", "settings.json"))
    {
    }

    /// <summary>
    /// Accepts any settings file path in place of the default location.
    /// </summary>
    internal WindowPlacementStore(string settingsPath) => this.settingsPath = settingsPath;

    public WindowPlacement? Load()
    {
        try
        {
            // optional: true makes a missing file give an empty configuration, which in turn gives
            // a null placement.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(settingsPath)!)
                .AddJsonFile(Path.GetFileName(settingsPath), optional: true, reloadOnChange: false)
                .Build();
            return TryCreatePlacement(configuration["Window:Width"], configuration["Window:Height"],
                configuration["Window:Left"], configuration["Window:Top"]);
        }
        catch
        {
            return null;
        }
    }

    public void Save(WindowPlacement placement)
    {
        try
        {
            // Read-modify-write, so the auto-preview and project path values are written back
            // unchanged.
            SaveSettings(LoadSettings() with { Window = placement });
        }
        catch
        {
            // Window placement is a convenience only; failing to persist it must not affect the program.
        }
    }

    /// <summary>
    /// Defaults to true when the value is unset or the file cannot be read.
    /// </summary>
    public bool LoadAutoPreviewChanges() => LoadSettings().AutoPreviewChanges ?? true;

    public void SaveAutoPreviewChanges(bool enabled)
    {
        try { SaveSettings(LoadSettings() with { AutoPreviewChanges = enabled }); }
        catch { }
    }

    public string? LoadLastProjectPath() => LoadSettings().LastProjectPath;

    public void SaveLastProjectPath(string path)
    {
        try { SaveSettings(LoadSettings() with { LastProjectPath = path }); }
        catch { }
    }

    private TreeSongSettings LoadSettings()
    {
        try
        {
            // A missing or unreadable file gives all-null settings. The next save then writes
            // those nulls over whatever the unreadable file held.
            if (!File.Exists(settingsPath)) return new TreeSongSettings(null, null, null);
            return JsonSerializer.Deserialize<TreeSongSettings>(File.ReadAllText(settingsPath)) ?? new TreeSongSettings(null, null, null);
        }
        catch { return new TreeSongSettings(null, null, null); }
    }

    private void SaveSettings(TreeSongSettings settings)
    {
        // Creates the folder first so the first save works on a fresh machine.
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(settingsPath, json);
    }

    private static WindowPlacement? TryCreatePlacement(string? width, string? height, string? left, string? top)
    {
        // All four values must parse and be finite, otherwise no placement is returned at all.
        if (!double.TryParse(width, NumberStyles.Float, CultureInfo.InvariantCulture, out var savedWidth)
            || !double.TryParse(height, NumberStyles.Float, CultureInfo.InvariantCulture, out var savedHeight)
            || !double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var savedLeft)
            || !double.TryParse(top, NumberStyles.Float, CultureInfo.InvariantCulture, out var savedTop)
            || !double.IsFinite(savedWidth) || !double.IsFinite(savedHeight)
            || !double.IsFinite(savedLeft) || !double.IsFinite(savedTop))
        {
            return null;
        }

        return new WindowPlacement(savedWidth, savedHeight, savedLeft, savedTop);
    }
}
