/*
 * Saves a project as a folder holding a JSON manifest, a copy of the source image and a samples
 * subfolder, and loads it back. Save copies the image and each sample file into the folder, then
 * writes the manifest with paths relative to that folder. Load reads the manifest, turns those
 * relative paths back into full paths and checks that each file exists. A dictionary shared
 * through one Save call maps each original sample path to its stored path, so a sample used by
 * several presets is copied once. Both directions use the same serializer options, which write
 * enums as names.
 */
using System.IO;
using System.Text.Json;
using TreeSong.Core;

namespace TreeSong;

internal sealed class ProjectStore
{
    /// <summary>
    /// Save always writes this name in the project folder; Load is given the manifest path itself
    /// and treats its folder as the project folder.
    /// </summary>
    public const string ManifestFileName = "project.json";
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// The image is stored as "source" plus the original extension, so "photo.PNG" becomes
    /// "source.PNG" and overwrites an earlier image with that extension. A copy of the project with
    /// the stored names is serialized, while the caller's project keeps its own paths.
    /// </summary>
    public void Save(string projectDirectory, string sourceImagePath, TreeSongProject project)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceImagePath);
        ArgumentNullException.ThrowIfNull(project);

        Directory.CreateDirectory(projectDirectory);
        string imageFileName = "source" + Path.GetExtension(sourceImagePath);
        string imagePath = Path.Combine(projectDirectory, imageFileName);
        // Skipped when the project is saved again in its own folder and the image already is the
        // stored file.
        if (!PathsReferToSameFile(sourceImagePath, imagePath))
            File.Copy(sourceImagePath, imagePath, overwrite: true);

        string sampleDirectory = Path.Combine(projectDirectory, "samples");
        // Keys are original sample paths and values are paths relative to the project folder, both
        // compared without case; CopyVoiceSample reads Count and Values to pick free names.
        var projectSamples = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Samples already in this folder are taken first, so a new sample never gets their names.
        foreach (ProjectSoundPreset preset in project.SoundPresets.Where(preset =>
            !string.IsNullOrWhiteSpace(preset.Voice.SamplePath) && IsInsideDirectory(preset.Voice.SamplePath, sampleDirectory)))
            CopyVoiceSample(preset.Voice, sampleDirectory, projectSamples);
        // Samples mapped in the first pass are looked up here rather than copied again, and every
        // voice gets its relative path.
        ProjectSoundPreset[] soundPresets = project.SoundPresets
            .Select(preset => preset with { Voice = CopyVoiceSample(preset.Voice, sampleDirectory, projectSamples) })
            .ToArray();

        TreeSongProject stored = project with { ImageFileName = imageFileName, SoundPresets = soundPresets };
        // File.WriteAllText replaces any earlier manifest in the folder.
        File.WriteAllText(Path.Combine(projectDirectory, ManifestFileName), JsonSerializer.Serialize(stored, jsonOptions));
    }

    /// <summary>
    /// Throws if the version is not 1, if a stored path is rooted or leads out of the folder, or if
    /// a referenced file is missing. Otherwise ImageFileName and every sample path come back as
    /// full paths.
    /// </summary>
    public TreeSongProject Load(string manifestPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        string projectDirectory = Path.GetDirectoryName(manifestPath)
            ?? throw new InvalidOperationException("The project file must be inside a folder.");
        string json = File.ReadAllText(manifestPath);
        // A manifest holding only a JSON null gives null here and is reported as empty or invalid.
        TreeSongProject project = JsonSerializer.Deserialize<TreeSongProject>(json, jsonOptions)
            ?? throw new InvalidOperationException("That project file is empty or invalid.");
        if (project.Version != 1)
            throw new InvalidOperationException("That project was created by an unsupported version of TreeSong.");

        string imagePath = ResolveProjectFile(projectDirectory, project.ImageFileName);
        if (!File.Exists(imagePath))
            throw new FileNotFoundException("The project's source image is missing.", imagePath);

        return project with
        {
            ImageFileName = imagePath,
            SoundPresets = project.SoundPresets
                .Select(preset => preset with { Voice = ResolveVoiceSample(preset.Voice, projectDirectory) })
                .ToArray()
        };
    }

    /// <summary>
    /// Returns the voice unchanged unless it is a sample voice with a path. A missing sample file
    /// stops the save before the manifest is written.
    /// </summary>
    private static SoundVoice CopyVoiceSample(SoundVoice voice, string sampleDirectory,
        Dictionary<string, string> projectSamples)
    {
        if (voice.SourceKind != SoundSourceKind.Sample || string.IsNullOrWhiteSpace(voice.SamplePath))
            return voice;
        if (!File.Exists(voice.SamplePath))
            throw new FileNotFoundException("A selected sound sample is missing, so the project cannot be saved.", voice.SamplePath);

        if (!projectSamples.TryGetValue(voice.SamplePath, out string? projectRelativePath))
        {
            Directory.CreateDirectory(sampleDirectory);
            // A sample already inside this project's samples folder keeps its name when saved
            // again. Any other sample gets a two-digit order prefix, such as "01-kick.wav" then
            // "02-kick.wav", so two files with the same name from different folders do not
            // overwrite each other. A number whose name a sample here already holds is passed over.
            string fileName = IsInsideDirectory(voice.SamplePath, sampleDirectory)
                ? Path.GetFileName(voice.SamplePath)
                : $"{projectSamples.Count + 1:D2}-{Path.GetFileName(voice.SamplePath)}";
            // With one sample already stored as "samples/02-kick.wav", a new kick.wav from
            // elsewhere first gets "02-kick.wav"; that name is taken, so the loop tries number 3
            // and settles on "03-kick.wav".
            for (int number = projectSamples.Count + 2;
                projectSamples.Values.Contains(Path.Combine("samples", fileName), StringComparer.OrdinalIgnoreCase); number++)
                fileName = $"{number:D2}-{Path.GetFileName(voice.SamplePath)}";
            projectRelativePath = Path.Combine("samples", fileName);
            // The parent of the samples folder is the project folder, so this joins the project
            // folder, "samples" and the file name.
            string destinationPath = Path.Combine(Path.GetDirectoryName(sampleDirectory)!, projectRelativePath);
            if (!PathsReferToSameFile(voice.SamplePath, destinationPath))
                File.Copy(voice.SamplePath, destinationPath, overwrite: true);
            // Recording the mapping lets later presets that use the same file reuse it and lets
            // the naming loop treat this name as taken.
            projectSamples.Add(voice.SamplePath, projectRelativePath);
        }

        return voice with { SamplePath = projectRelativePath };
    }

    private static SoundVoice ResolveVoiceSample(SoundVoice voice, string projectDirectory)
    {
        if (voice.SourceKind != SoundSourceKind.Sample || string.IsNullOrWhiteSpace(voice.SamplePath))
            return voice;

        string resolvedPath = ResolveProjectFile(projectDirectory, voice.SamplePath);
        if (!File.Exists(resolvedPath))
            throw new FileNotFoundException("A sound sample saved with this project is missing.", resolvedPath);
        return voice with { SamplePath = resolvedPath };
    }

    /// <summary>
    /// Rejects rooted paths, then compares the resolved path with the project folder plus a
    /// trailing separator, so "..\other\x.wav" fails, as does a file in a sibling folder such as
    /// "proj2" next to "proj".
    /// </summary>
    private static string ResolveProjectFile(string projectDirectory, string projectRelativePath)
    {
        if (Path.IsPathRooted(projectRelativePath))
            throw new InvalidOperationException("Project files must use paths inside the project folder.");
        string root = Path.GetFullPath(projectDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(projectDirectory, projectRelativePath));
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A project file points outside its project folder.");
        return fullPath;
    }

    /// <summary>
    /// Used to skip copying a file onto itself when a project is saved again in place.
    /// </summary>
    private static bool PathsReferToSameFile(string firstPath, string secondPath) =>
        string.Equals(Path.GetFullPath(firstPath), Path.GetFullPath(secondPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The trailing separator keeps a folder such as "samples2" from counting as inside "samples".
    /// </summary>
    private static bool IsInsideDirectory(string filePath, string directoryPath)
    {
        string root = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
