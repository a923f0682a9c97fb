/*
 * Checks the stores that keep projects, sound presets and window settings on disk, along with how
 * WAV file names become labels. Saving a project copies its image and its samples into the project
 * folder. Loading the project gives back full paths, and the loader refuses manifests that point
 * outside that folder or have another version. The preset store keeps only custom presets, offers
 * each WAV in the sounds folder to every strategy named, and copies the sample on import. The
 * settings store falls back to defaults when its file is missing or broken. Saved JSON is edited
 * through `JsonNode` to build the bad cases.
 */
using System.Text.Json.Nodes;
using TreeSong.Core;

namespace TreeSong.Tests;

public class StoreTests : TemporaryFolderTest
{
    [Fact]
    public void ASavedProjectOpensWithFullPathsAndItsOwnCopies()
    {
        var imagePath = Path.Combine(folder, "photo.jpg");
        File.WriteAllBytes(imagePath, [1, 2, 3]);
        var samplePath = Path.Combine(folder, "knock.wav");
        File.WriteAllBytes(samplePath, [4, 5, 6]);
        // Two presets share this voice, so both point at the same sample file.
        var sampleVoice = SoundVoice.Create(SynthVoiceKind.FeltMallet) with { SourceKind = SoundSourceKind.Sample, SamplePath = samplePath };
        var project = new TreeSongProject(1, string.Empty, new WoodRegion(new PixelPoint(50, 60), 40, 30), new PixelPoint(52, 61), 45,
            [new RingBoundary(10, 0.2), new RingBoundary(25, 0)], SonificationMixSettings.Default with { TempoBpm = 100 },
            [new ProjectSoundPreset("Growth melody", "Soft piano", SoundVoice.Create(SynthVoiceKind.SoftPiano)),
             new ProjectSoundPreset("Growth pulse", "Knock", sampleVoice),
             new ProjectSoundPreset("Growth drone", "Knock", sampleVoice)],
            new PixelPoint(90, 61));
        var projectDirectory = Path.Combine(folder, "My tree");
        var store = new ProjectStore();

        store.Save(projectDirectory, imagePath, project);
        var loaded = store.Load(Path.Combine(projectDirectory, ProjectStore.ManifestFileName));

        // Each sample is copied once under `samples`, with a numbered prefix in front of its own
        // name.
        var storedSample = Path.Combine(projectDirectory, "samples", "01-knock.wav");
        // The image is stored as `source` plus its original extension, and the loaded path is a
        // full path.
        Assert.Equal(Path.Combine(projectDirectory, "source.jpg"), loaded.ImageFileName);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(loaded.ImageFileName));
        Assert.Equal(storedSample, loaded.SoundPresets[1].Voice.SamplePath);
        Assert.Equal(storedSample, loaded.SoundPresets[2].Voice.SamplePath);
        // The two presets that share a sample still leave only one file in the folder.
        Assert.Single(Directory.GetFiles(Path.Combine(projectDirectory, "samples")));
        Assert.Equal([4, 5, 6], File.ReadAllBytes(storedSample));
        // A synth preset with no sample round-trips unchanged.
        Assert.Equal(project.SoundPresets[0], loaded.SoundPresets[0]);
        Assert.Equal((project.WoodRegion, project.Pith, project.AngleDegrees, project.Mix, project.AnalysisEndpoint),
            (loaded.WoodRegion, loaded.Pith, loaded.AngleDegrees, loaded.Mix, loaded.AnalysisEndpoint));
        Assert.Equal(project.RingBoundaries, loaded.RingBoundaries);

        // Saving the opened project again keeps its own sample's name.
        store.Save(projectDirectory, loaded.ImageFileName, loaded);
        Assert.Equal(storedSample, store.Load(Path.Combine(projectDirectory, ProjectStore.ManifestFileName)).SoundPresets[1].Voice.SamplePath);

        // A new sample of the same name, listed first, doesn't overwrite the stored one.
        var otherSamplePath = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "other")).FullName, "knock.wav");
        File.WriteAllBytes(otherSamplePath, [7, 8, 9]);
        // The list is now [other knock, melody, pulse, drone], so index 2 below is the pulse
        // preset that uses the first knock.
        store.Save(projectDirectory, loaded.ImageFileName, loaded with
        {
            SoundPresets = [new ProjectSoundPreset("Growth melody", "Other knock", sampleVoice with { SamplePath = otherSamplePath }), .. loaded.SoundPresets]
        });
        var resaved = store.Load(Path.Combine(projectDirectory, ProjectStore.ManifestFileName));
        Assert.Equal([7, 8, 9], File.ReadAllBytes(resaved.SoundPresets[0].Voice.SamplePath));
        Assert.Equal([4, 5, 6], File.ReadAllBytes(resaved.SoundPresets[2].Voice.SamplePath));
    }

    [Fact]
    public void AManifestLeavingItsFolderOrOfAnotherVersionIsRefused()
    {
        var imagePath = Path.Combine(folder, "photo.png");
        File.WriteAllBytes(imagePath, [1]);
        var samplePath = Path.Combine(folder, "knock.wav");
        File.WriteAllBytes(samplePath, [2]);
        var voice = SoundVoice.Create(SynthVoiceKind.FeltMallet) with { SourceKind = SoundSourceKind.Sample, SamplePath = samplePath };
        var projectDirectory = Path.Combine(folder, "project");
        var manifestPath = Path.Combine(projectDirectory, ProjectStore.ManifestFileName);
        new ProjectStore().Save(projectDirectory, imagePath, new TreeSongProject(1, "", new WoodRegion(new PixelPoint(5, 5), 5, 5),
            new PixelPoint(5, 5), 0, [], SonificationMixSettings.Default, [new ProjectSoundPreset("Growth melody", "Knock", voice)]));
        // Each case parses this saved text afresh, so the edits never build on one another.
        var original = File.ReadAllText(manifestPath);

        // The cases are: a relative image path that climbs out of the folder, an absolute image
        // path to the photo outside it, a sample path that escapes through `samples/../..`, and
        // version 2.
        foreach (var (edit, message) in new (Action<JsonNode>, string)[]
                 {
                     (manifest => manifest["ImageFileName"] = "../photo.png", "outside"),
                     (manifest => manifest["ImageFileName"] = imagePath, "inside the project folder"),
                     (manifest => manifest["SoundPresets"]![0]!["Voice"]!["SamplePath"] = "samples/../../knock.wav", "outside"),
                     (manifest => manifest["Version"] = 2, "unsupported version"),
                 })
        {
            var manifest = JsonNode.Parse(original)!;
            edit(manifest);
            File.WriteAllText(manifestPath, manifest.ToJsonString());

            // Each edited manifest must fail to load with an `InvalidOperationException` that
            // contains the expected phrase.
            var exception = Assert.Throws<InvalidOperationException>(() => new ProjectStore().Load(manifestPath));
            Assert.Contains(message, exception.Message);
        }
    }

    [Fact]
    public void CustomPresetsAreKeptAndTheSoundsFolderOffersEachSampleToEveryStrategy()
    {
        var store = new SoundPresetStore(Path.Combine(folder, "storage"));
        var custom = new SoundPreset("Growth melody", "Bright", SoundVoice.Create(SynthVoiceKind.MutedChime, brightness: 0.9), false);
        // Nothing has been saved yet, so the list is empty.
        Assert.Empty(store.Load());

        store.Save([BuiltInSoundPresets.GetFor("Growth melody")[0], custom]);
        var folderPresets = store.LoadSoundFolderPresets(["Growth melody", "Ring spectrogram"]);

        // The built-in preset that was saved is dropped, and only the custom one comes back.
        Assert.Equal([custom], store.Load());
        // One folder preset per strategy name is returned, in the order the names were given.
        Assert.Equal(["Growth melody", "Ring spectrogram"], folderPresets.Select(preset => preset.StrategyName));
        Assert.All(folderPresets, preset =>
        {
            Assert.Equal("Wooden Knock", preset.Name);
            Assert.True(preset.IsBuiltIn);
            Assert.Equal(SoundSourceKind.Sample, preset.Voice.SourceKind);
            // This relies on `WoodenKnock.wav` sitting in a `sounds` folder under the test's base
            // directory.
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "sounds", "WoodenKnock.wav"), preset.Voice.SamplePath);
        });
        // The second constructor argument names the sounds folder; when that folder is missing, no
        // folder presets are offered.
        Assert.Empty(new SoundPresetStore(folder, Path.Combine(folder, "no-sounds")).LoadSoundFolderPresets(["Growth melody"]));

        // A corrupt preset file loads as an empty list instead of throwing.
        File.WriteAllText(Path.Combine(folder, "storage", "sound-presets.json"), "{ broken");
        Assert.Empty(store.Load());
    }

    [Fact]
    public void AnExportedSamplePresetImportsWithItsOwnCopyOfTheSample()
    {
        var store = new SoundPresetStore(Path.Combine(folder, "storage"));
        var samplePath = Path.Combine(AppContext.BaseDirectory, "sounds", "WoodenKnock.wav");
        var preset = store.LoadSoundFolderPresets(["Growth melody"])[0];
        var exportPath = Path.Combine(folder, "knock.treesong-sound.json");

        store.ExportPreset(exportPath, preset);
        // The import takes the strategy name given here and is marked as not built in.
        var imported = store.ImportPreset(exportPath, "Compass growth");

        Assert.Equal(("Compass growth", "Wooden Knock", false), (imported.StrategyName, imported.Name, imported.IsBuiltIn));
        // The sample is copied into `storage/samples` under a prefixed name ending in
        // `-WoodenKnock.wav`, with the same bytes as the original.
        Assert.Equal(Path.Combine(folder, "storage", "samples"), Path.GetDirectoryName(imported.Voice.SamplePath));
        Assert.EndsWith("-WoodenKnock.wav", imported.Voice.SamplePath);
        Assert.Equal(File.ReadAllBytes(samplePath), File.ReadAllBytes(imported.Voice.SamplePath!));
        // Apart from the sample path, the voice matches the exported one exactly.
        Assert.Equal(preset.Voice with { SamplePath = imported.Voice.SamplePath }, imported.Voice);

        var exchange = JsonNode.Parse(File.ReadAllText(exportPath))!;
        exchange["Version"] = 2;
        File.WriteAllText(exportPath, exchange.ToJsonString());
        // An exchange file of another version is refused.
        Assert.Throws<InvalidOperationException>(() => store.ImportPreset(exportPath, "Compass growth"));
    }

    [Fact]
    public void SettingsRoundTripAndMissingOrBrokenFilesGiveDefaults()
    {
        // The `TreeSong` subfolder doesn't exist yet; before any save, placement and last project
        // load as null and auto-preview loads as true.
        var settingsPath = Path.Combine(folder, "TreeSong", "settings.json");
        var store = new WindowPlacementStore(settingsPath);
        Assert.Null(store.Load());
        Assert.True(store.LoadAutoPreviewChanges());
        Assert.Null(store.LoadLastProjectPath());

        // Fractional and negative values must round-trip exactly.
        store.Save(new WindowPlacement(1200.5, 800, -10, 20));
        store.SaveAutoPreviewChanges(false);
        store.SaveLastProjectPath("/projects/tree/project.json");

        var reopened = new WindowPlacementStore(settingsPath);
        Assert.Equal(new WindowPlacement(1200.5, 800, -10, 20), reopened.Load());
        Assert.False(reopened.LoadAutoPreviewChanges());
        Assert.Equal("/projects/tree/project.json", reopened.LoadLastProjectPath());

        // A file that isn't JSON falls back to the same defaults as a missing one.
        File.WriteAllText(settingsPath, "not json");
        Assert.Null(reopened.Load());
        Assert.True(reopened.LoadAutoPreviewChanges());
        Assert.Null(reopened.LoadLastProjectPath());
    }

    [Theory]
    [InlineData("WindChime_01.wav", "Wind Chime 01")]
    [InlineData("free-download-mixkit-sound-effect-of-a-creaking-old-wooden-door-in-the-wind-123.wav", "creaking old wooden door wind")]
    [InlineData("free_sound_effect_audio_sample_download_wav_for_the_sound_of_a_1234567890.wav", "free sound effect audio sample download")]
    public void SoundFileNamesBecomeShortLabels(string fileName, string expected)
    {
        // The cases expect a camel-case name with a numbered suffix to be split into words, and
        // two long names to come back shortened to the labels listed.
        Assert.Equal(expected, SoundPresetName.FromWavFileName(Path.Combine("sounds", fileName)));
    }
}
