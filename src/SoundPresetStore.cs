/*
 * Keeps user sound presets in a JSON file under local application data and builds built-in sample
 * presets from .wav files in a sounds folder beside the application. It also writes single presets
 * to standalone files and reads them back. Imported sample bytes go to the samples subfolder of
 * the storage folder. The saved JSON list leaves out built-in presets, since those are rebuilt
 * from the sounds folder.
 */
using System.IO;
using System.Text.Json;
using TreeSong.Core;

namespace TreeSong;

public sealed class SoundPresetStore
{
    private const double SoundFolderSampleLengthSeconds = 3.0;
    private readonly string settingsPath;
    private readonly string samplesPath;
    private readonly string soundsPath;
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public SoundPresetStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TreeSong"), Path.Combine(AppContext.BaseDirectory, "sounds"))
    {
    }

    /// <summary>
    /// Takes the storage folder directly so another location can be used; a null sounds path falls
    /// back to the sounds folder beside the application.
    /// </summary>
    internal SoundPresetStore(string storagePath, string? soundsPath = null)
    {
        settingsPath = Path.Combine(storagePath, "sound-presets.json");
        samplesPath = Path.Combine(storagePath, "samples");
        this.soundsPath = soundsPath ?? Path.Combine(AppContext.BaseDirectory, "sounds");
    }

    /// <summary>
    /// Any failure, such as an unreadable file or malformed JSON, gives an empty list rather than
    /// an exception, and so does a file holding a JSON null.
    /// </summary>
    public IReadOnlyList<SoundPreset> Load()
    {
        try
        {
            if (!File.Exists(settingsPath))
                return Array.Empty<SoundPreset>();
            return JsonSerializer.Deserialize<List<SoundPreset>>(File.ReadAllText(settingsPath), jsonOptions)
                ?? new List<SoundPreset>();
        }
        catch
        {
            return Array.Empty<SoundPreset>();
        }
    }

    public void Save(IEnumerable<SoundPreset> presets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        // Built-in presets are dropped because LoadSoundFolderPresets recreates them.
        var json = JsonSerializer.Serialize(presets.Where(preset => !preset.IsBuiltIn).ToArray(), jsonOptions);
        File.WriteAllText(settingsPath, json);
    }

    public IReadOnlyList<SoundPreset> LoadSoundFolderPresets(IEnumerable<string> strategyNames)
    {
        if (!Directory.Exists(soundsPath))
            return Array.Empty<SoundPreset>();

        // Only top-level .wav files are read, in case-insensitive path order. When two files map
        // to the same display name, as "Kick_Drum.wav" and "kick-drum.wav" do, only the first in
        // that order is kept.
        var samples = Directory.EnumerateFiles(soundsPath, "*", SearchOption.TopDirectoryOnly)
            .Where(path => string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => (FileName: SoundPresetName.FromWavFileName(path), Path: path))
            .DistinctBy(sample => sample.FileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Every strategy gets one preset per sample, so two strategy names and three files give
        // six presets. Each is a three-second sample voice marked built-in.
        return strategyNames.SelectMany(strategyName => samples.Select(sample =>
            new SoundPreset(strategyName, sample.FileName,
                SoundVoice.Create(SynthVoiceKind.FeltMallet, 0.03, 0.2, 0.3, 0.4) with
                {
                    SourceKind = SoundSourceKind.Sample,
                    SamplePath = sample.Path,
                    SampleLengthSeconds = SoundFolderSampleLengthSeconds
                }, IsBuiltIn: true))).ToArray();
    }

    /// <summary>
    /// The sample's bytes are embedded in the JSON, which System.Text.Json writes as base64, so the
    /// exported file holds the sound itself. If the sample file is missing, ReadAllBytes throws
    /// before anything is written.
    /// </summary>
    public void ExportPreset(string path, SoundPreset preset)
    {
        byte[]? sampleData = null;
        string? sampleFileName = null;
        if (preset.Voice.SourceKind == SoundSourceKind.Sample && !string.IsNullOrWhiteSpace(preset.Voice.SamplePath))
        {
            sampleData = File.ReadAllBytes(preset.Voice.SamplePath);
            sampleFileName = Path.GetFileName(preset.Voice.SamplePath);
        }
        var exchange = new SoundPresetExchange(1, preset.Name, preset.Voice, sampleFileName, sampleData);
        File.WriteAllText(path, JsonSerializer.Serialize(exchange, jsonOptions));
    }

    /// <summary>
    /// The preset is attached to the given strategy and marked as not built-in, so Save keeps it.
    /// Without embedded bytes, the voice keeps whatever sample path it was exported with.
    /// </summary>
    public SoundPreset ImportPreset(string path, string strategyName)
    {
        string json = File.ReadAllText(path);
        SoundPresetExchange exchange = JsonSerializer.Deserialize<SoundPresetExchange>(json, jsonOptions)
            ?? throw new InvalidOperationException("That preset file is empty or invalid.");
        if (exchange.Version != 1)
            throw new InvalidOperationException("That preset was created by an unsupported version of TreeSong.");

        SoundVoice voice = exchange.Voice;
        if (exchange.SampleData is not null)
        {
            string storedPath = StoreSample(exchange.SampleData, exchange.SampleFileName ?? "imported-sample.wav");
            voice = voice with { SamplePath = storedPath, SourceKind = SoundSourceKind.Sample };
        }
        return new SoundPreset(strategyName, exchange.Name, voice, IsBuiltIn: false);
    }

    private string StoreSample(byte[] sampleData, string fileName)
    {
        Directory.CreateDirectory(samplesPath);
        // The random prefix keeps repeated imports of the same file name apart. Path.GetFileName
        // drops any folder parts, so the file always lands in the samples folder.
        string path = Path.Combine(samplesPath, $"{Guid.NewGuid():N}-{Path.GetFileName(fileName)}");
        File.WriteAllBytes(path, sampleData);
        return path;
    }

    private sealed record SoundPresetExchange(
        int Version,
        string Name,
        SoundVoice Voice,
        string? SampleFileName,
        byte[]? SampleData);
}
