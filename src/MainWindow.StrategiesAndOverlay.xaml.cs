/*
 * Connects the seven sonification strategies to their sound presets and per-strategy controls,
 * converts the mix and preset choices to and from a saved project, and redraws the analysis
 * overlay on the image canvas. Each strategy is keyed by a display-name string, and the switch
 * helpers turn that string into its combo box, volume slider, preview button or mapper. The chosen
 * preset for each strategy is cached in selectedSoundPresets, which CreateProject reads when
 * saving. Reanalyze replaces analysis with a new detection result and then calls RefreshOverlay,
 * which draws every marker from that result.
 */
using TreeSong.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TreeSong;

public partial class MainWindow : Window
{
    /// <summary>
    /// Count of angles passed as the last argument to SampleAngularBand in Reanalyze, so changing
    /// it changes every later analysis sample.
    /// </summary>
    private const int RadialBandAngles = 5;

    /// <summary>
    /// Preset order is built-in, custom, project, then temporary, so presets.First() lands on the
    /// first built-in preset whenever GetFor returns one. The selection goes to the explicit
    /// override first, then an exact case-sensitive name match, then the first item. First() throws
    /// if the merged list is empty.
    /// </summary>
    private void RefreshSoundPresetComboBox(string strategyName, string? selectedName = null, SoundPreset? selectedPresetOverride = null)
    {
        ComboBox comboBox = GetSoundPresetComboBox(strategyName);
        List<SoundPreset> presets = BuiltInSoundPresets.GetFor(strategyName)
            .Concat(customSoundPresets.Where(preset => preset.StrategyName == strategyName))
            .Concat(projectSoundPresets.Where(preset => preset.StrategyName == strategyName))
            .Concat(temporarySoundPresets.Where(preset => preset.StrategyName == strategyName))
            .ToList();
        // A folder preset is added only when no preset already gathered has the same name ignoring
        // case. For example, a folder preset "Bells" is skipped when a custom "bells" exists for
        // the same strategy.
        presets.AddRange(soundFolderPresets.Where(preset => preset.StrategyName == strategyName && !presets.Any(existingPreset => string.Equals(existingPreset.Name, preset.Name, StringComparison.OrdinalIgnoreCase))));
        // The override is stored in selectedSoundPresets as given, even when it is not one of the
        // listed presets.
        SoundPreset selectedPreset = selectedPresetOverride ?? presets.FirstOrDefault(preset => preset.Name == selectedName) ?? presets.First();

        // Setting ItemsSource and SelectedItem can raise WPF selection events, and the flag is
        // true for exactly that span. Clearing it in finally keeps it from staying set if an
        // assignment throws.
        isUpdatingSoundPresets = true;
        try
        {
            comboBox.ItemsSource = presets;
            comboBox.SelectedItem = selectedPreset;
            selectedSoundPresets[strategyName] = selectedPreset;
        }
        finally
        {
            isUpdatingSoundPresets = false;
        }
    }

    /// <summary>
    /// Falls back lazily to the first built-in preset and caches it, so later calls return the same
    /// object until RefreshSoundPresetComboBox replaces it. This assumes GetFor returns at least
    /// one preset.
    /// </summary>
    private SoundPreset GetSelectedSoundPreset(string strategyName)
    {
        if (!selectedSoundPresets.TryGetValue(strategyName, out SoundPreset? preset))
        {
            preset = BuiltInSoundPresets.GetFor(strategyName)[0];
            selectedSoundPresets[strategyName] = preset;
        }

        return preset;
    }

    /// <summary>
    /// Names must match exactly, including case. Any other string throws
    /// ArgumentOutOfRangeException, and the three lookups below follow the same rule.
    /// </summary>
    private ComboBox GetSoundPresetComboBox(string strategyName) => strategyName switch
    {
        "Growth melody" => MelodyPresetComboBox,
        "Growth pulse" => PulsePresetComboBox,
        "Growth drone" => DronePresetComboBox,
        "Circular texture" => CircularTexturePresetComboBox,
        "Compass growth" => CompassGrowthPresetComboBox,
        "Circular time loop" => CircularTimeLoopPresetComboBox,
        "Ring spectrogram" => RingSpectrogramPresetComboBox,
        _ => throw new ArgumentOutOfRangeException(nameof(strategyName)),
    };

    private Slider GetStrategyVolumeSlider(string strategyName) => strategyName switch
    {
        "Growth melody" => MelodyVolumeSlider,
        "Growth pulse" => PulseVolumeSlider,
        "Growth drone" => DroneVolumeSlider,
        "Circular texture" => CircularTextureVolumeSlider,
        "Compass growth" => CompassGrowthVolumeSlider,
        "Circular time loop" => CircularTimeLoopVolumeSlider,
        "Ring spectrogram" => RingSpectrogramVolumeSlider,
        _ => throw new ArgumentOutOfRangeException(nameof(strategyName)),
    };

    private Button GetStrategyPreviewButton(string strategyName) => strategyName switch
    {
        "Growth melody" => MelodyPreviewButton,
        "Growth pulse" => PulsePreviewButton,
        "Growth drone" => DronePreviewButton,
        "Circular texture" => CircularTexturePreviewButton,
        "Compass growth" => CompassGrowthPreviewButton,
        "Circular time loop" => CircularTimeLoopPreviewButton,
        "Ring spectrogram" => RingSpectrogramPreviewButton,
        _ => throw new ArgumentOutOfRangeException(nameof(strategyName)),
    };

    private ISonificationMapper GetStrategyMapper(string strategyName) => strategyName switch
    {
        "Growth melody" => melodyMapper,
        "Growth pulse" => pulseMapper,
        "Growth drone" => droneMapper,
        "Circular texture" => circularTextureMapper,
        "Compass growth" => compassGrowthMapper,
        "Circular time loop" => circularTimeLoopMapper,
        "Ring spectrogram" => ringSpectrogramMapper,
        _ => throw new ArgumentOutOfRangeException(nameof(strategyName)),
    };

    /// <summary>
    /// Each name here must match the switch arms above character for character, or iterating this
    /// list throws in those lookups. The order also fixes the order of presets saved by
    /// CreateProject.
    /// </summary>
    private static IReadOnlyList<string> GetStrategyNames() =>
    [
        "Growth melody",
        "Growth pulse",
        "Growth drone",
        "Circular texture",
        "Compass growth",
        "Circular time loop",
        "Ring spectrogram",
    ];

    /// <summary>
    /// Requires a completed analysis and a wood region, since both are dereferenced with the
    /// null-forgiving operator. Only the name and voice of each strategy's selected preset are
    /// saved, one entry per strategy.
    /// </summary>
    private TreeSongProject CreateProject()
    {
        RingBoundary[] boundaries = analysis!.Boundaries.ToArray();
        ProjectSoundPreset[] presets = GetStrategyNames()
            .Select(strategyName =>
            {
                SoundPreset preset = GetSelectedSoundPreset(strategyName);
                return new ProjectSoundPreset(strategyName, preset.Name, preset.Voice);
            })
            .ToArray();
        return new TreeSongProject(1, string.Empty, woodRegion!, pith, AngleSlider.Value, boundaries, CreateMixSettings(), presets, analysisEndpoint);
    }

    /// <summary>
    /// The length sliders hold milliseconds and the settings hold seconds, so 250 on a slider
    /// becomes 0.25. Comparing IsChecked with true turns an indeterminate (null) check box into
    /// false.
    /// </summary>
    private SonificationMixSettings CreateMixSettings() => new(
        TempoBpm: TempoSlider.Value,
        MelodyEnabled: MelodyCheckBox.IsChecked == true,
        MelodyLevel: MelodyVolumeSlider.Value,
        PulseEnabled: PulseCheckBox.IsChecked == true,
        PulseLevel: PulseVolumeSlider.Value,
        DroneEnabled: DroneCheckBox.IsChecked == true,
        DroneLevel: DroneVolumeSlider.Value,
        CircularTextureEnabled: CircularTextureCheckBox.IsChecked == true,
        CircularTextureLevel: CircularTextureVolumeSlider.Value,
        CompassGrowthEnabled: CompassGrowthCheckBox.IsChecked == true,
        CompassGrowthLevel: CompassGrowthVolumeSlider.Value,
        CircularTimeLoopEnabled: CircularTimeLoopCheckBox.IsChecked == true,
        CircularTimeLoopLevel: CircularTimeLoopVolumeSlider.Value,
        RingSpectrogramEnabled: RingSpectrogramCheckBox.IsChecked == true,
        RingSpectrogramLevel: RingSpectrogramVolumeSlider.Value,
        PulseLengthSeconds: PulseLengthSlider.Value / 1000d,
        TextureAccentLengthSeconds: CircularTextureLengthSlider.Value / 1000d,
        TimeLoopStepLengthSeconds: CircularTimeLoopLengthSlider.Value / 1000d,
        SpectrogramBandLengthSeconds: RingSpectrogramLengthSlider.Value / 1000d,
        CircularTextureLoopEnabled: CircularTextureLoopCheckBox.IsChecked == true,
        CircularTimeLoopRepeatEnabled: CircularTimeLoopRepeatCheckBox.IsChecked == true,
        RingSpectrogramLoopEnabled: RingSpectrogramLoopCheckBox.IsChecked == true);

    /// <summary>
    /// Reverses CreateMixSettings, multiplying seconds back into slider milliseconds: 0.25 becomes
    /// 250. The labels are refreshed only after every slider has its new value.
    /// </summary>
    private void RestoreMixSettings(SonificationMixSettings mix)
    {
        MelodyCheckBox.IsChecked = mix.MelodyEnabled;
        MelodyVolumeSlider.Value = mix.MelodyLevel;
        PulseCheckBox.IsChecked = mix.PulseEnabled;
        PulseVolumeSlider.Value = mix.PulseLevel;
        DroneCheckBox.IsChecked = mix.DroneEnabled;
        DroneVolumeSlider.Value = mix.DroneLevel;
        CircularTextureCheckBox.IsChecked = mix.CircularTextureEnabled;
        CircularTextureVolumeSlider.Value = mix.CircularTextureLevel;
        CompassGrowthCheckBox.IsChecked = mix.CompassGrowthEnabled;
        CompassGrowthVolumeSlider.Value = mix.CompassGrowthLevel;
        CircularTimeLoopCheckBox.IsChecked = mix.CircularTimeLoopEnabled;
        CircularTimeLoopVolumeSlider.Value = mix.CircularTimeLoopLevel;
        RingSpectrogramCheckBox.IsChecked = mix.RingSpectrogramEnabled;
        RingSpectrogramVolumeSlider.Value = mix.RingSpectrogramLevel;
        CircularTextureLoopCheckBox.IsChecked = mix.CircularTextureLoopEnabled;
        CircularTimeLoopRepeatCheckBox.IsChecked = mix.CircularTimeLoopRepeatEnabled;
        RingSpectrogramLoopCheckBox.IsChecked = mix.RingSpectrogramLoopEnabled;
        PulseLengthSlider.Value = mix.PulseLengthSeconds * 1000d;
        CircularTextureLengthSlider.Value = mix.TextureAccentLengthSeconds * 1000d;
        CircularTimeLoopLengthSlider.Value = mix.TimeLoopStepLengthSeconds * 1000d;
        RingSpectrogramLengthSlider.Value = mix.SpectrogramBandLengthSeconds * 1000d;
        TempoSlider.Value = mix.TempoBpm;
        UpdateSoundSettingLabels();
    }

    /// <summary>
    /// Temporary presets from the previous session are dropped, and the saved presets become the
    /// whole project preset list.
    /// </summary>
    private void RestoreProjectSoundPresets(IReadOnlyList<ProjectSoundPreset> savedPresets)
    {
        temporarySoundPresets.Clear();
        List<SoundPreset> restoredPresets = savedPresets
            .Select(preset => new SoundPreset(preset.StrategyName, preset.Name, preset.Voice, false))
            .ToList();
        projectSoundPresets = restoredPresets;

        foreach (string strategyName in GetStrategyNames())
        {
            // When the project saved nothing for a strategy, the override is null and selectedName
            // is null too, so the refresh falls back to the first preset in the list.
            SoundPreset? selectedPreset = restoredPresets.FirstOrDefault(preset => preset.StrategyName == strategyName);
            RefreshSoundPresetComboBox(strategyName, selectedPresetOverride: selectedPreset);
        }
    }

    /// <summary>
    /// Does nothing until both an image and a wood region exist. The playback marker is stopped
    /// before analysis is replaced.
    /// </summary>
    private void Reanalyze(string status)
    {
        if (image is null || woodRegion is null)
        {
            return;
        }

        StopPlaybackMarker();
        // Samples the band around the current slider angle, out to the current analysis path
        // length.
        RadialSample sample = radialProfileSampler.SampleAngularBand(image, woodRegion, pith, AngleSlider.Value, GetAnalysisPathLength(), 4, RadialBandAngles);
        analysis = ringBoundaryDetector.Detect(sample);
        RefreshOverlay();
        StatusText.Text = status;
    }

    private async Task RestartCurrentMixAfterAnalysisPathMoveAsync()
    {
        if (!restartCurrentMixAfterAnalysisPathMove)
        {
            return;
        }

        // The flag is cleared before awaiting, so a second call made while playback is starting
        // does not restart it again.
        restartCurrentMixAfterAnalysisPathMove = false;
        await PlayCurrentMixAsync("Restarted tree-music playback for the updated radial growth path.");
    }

    private void RefreshOverlay()
    {
        if (woodRegion is null || analysis is null)
        {
            return;
        }

        // Converts centre and radii to WPF canvas bounds. For example, centre (300, 200) with
        // radii 100 and 80 gives a 200 by 160 ellipse at left 200, top 120.
        WoodBoundary.Width = woodRegion.RadiusX * 2;
        WoodBoundary.Height = woodRegion.RadiusY * 2;
        Canvas.SetLeft(WoodBoundary, woodRegion.Centre.X - woodRegion.RadiusX);
        Canvas.SetTop(WoodBoundary, woodRegion.Centre.Y - woodRegion.RadiusY);
        // Dividing by the zoom keeps overlay items the same size on screen. At ScaleX 2 the factor
        // is 0.5, which cancels the doubling.
        UpdateWoodRegionResizeHandles(1 / imageScaleTransform.ScaleX);
        Canvas.SetLeft(PithMarker, pith.X - PithMarker.Width / 2);
        Canvas.SetTop(PithMarker, pith.Y - PithMarker.Height / 2);

        RadialLine.X1 = pith.X;
        RadialLine.Y1 = pith.Y;
        // Converts polar to Cartesian from the pith with the angle in radians. Canvas y grows
        // downward, so larger angles turn clockwise on screen.
        RadialLine.X2 = pith.X + Math.Cos(analysis.Sample.Path.AngleRadians) * analysis.Sample.Path.LengthPixels;
        RadialLine.Y2 = pith.Y + Math.Sin(analysis.Sample.Path.AngleRadians) * analysis.Sample.Path.LengthPixels;

        PixelPoint endpoint = GetAnalysisEndpoint();
        Canvas.SetLeft(RadialEndpointMarker, endpoint.X - RadialEndpointMarker.Width / 2);
        Canvas.SetTop(RadialEndpointMarker, endpoint.Y - RadialEndpointMarker.Height / 2);
        // Markers are rebuilt from scratch on every refresh, so removed or moved boundaries leave
        // nothing stale.
        RingBoundaryCanvas.Children.Clear();
        double displayScale = 1 / imageScaleTransform.ScaleX;
        for (int index = 0; index < analysis.Boundaries.Count; index++)
        {
            RingBoundary boundary = analysis.Boundaries[index];
            // Ten units times displayScale stays roughly ten screen pixels at any zoom. The
            // tooltip counts boundaries from 1.
            Ellipse marker = new() { Width = 10 * displayScale, Height = 10 * displayScale, Fill = Brushes.OrangeRed, Stroke = Brushes.White, StrokeThickness = displayScale, ToolTip = $"Ring boundary {index + 1}: {boundary.DistancePixels:0} px from the pith. Right-click here to remove it." };
            // Each boundary sits on the same ray as RadialLine, at its distance from the pith.
            double x = pith.X + Math.Cos(analysis.Sample.Path.AngleRadians) * boundary.DistancePixels;
            double y = pith.Y + Math.Sin(analysis.Sample.Path.AngleRadians) * boundary.DistancePixels;
            Canvas.SetLeft(marker, x - marker.Width / 2);
            Canvas.SetTop(marker, y - marker.Height / 2);
            RingBoundaryCanvas.Children.Add(marker);
        }

        AngleText.Text = $"Angle: {AngleSlider.Value:0}°";
        BoundaryText.Text = $"Detected ring boundaries: {analysis.Boundaries.Count}";
    }

    /// <summary>
    /// Builds the playback timelines from the layers and starts the marker timer only if at least
    /// one of them has content.
    /// </summary>
    private void StartPlaybackMarker(IReadOnlyList<(SoundLayer Layer, double Gain)> layers)
    {
        PreparePlaybackMarkerTimeline(layers);
        // The drone is tracked by an end time rather than a list, so a value of zero or less
        // counts as empty.
        if (playbackMarkerTimeline.Count == 0
            && circularPlaybackTimeline.Count == 0
            && textureAccentPlaybackTimeline.Count == 0
            && growthDronePlaybackEndSeconds <= 0
            && compassPlaybackTimeline.Count == 0
            && spectrogramPlaybackTimeline.Count == 0)
        {
            return;
        }

        // Draws the current position at once, so the first frame does not wait for the first timer
        // tick.
        UpdatePlaybackVisuals(mainPlaybackStopwatch.Elapsed.TotalSeconds);
        playbackMarkerTimer.Start();
    }
}
