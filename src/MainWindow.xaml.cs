/*
 * Turns a tree-ring photo into sound and lets the user adjust that conversion. The window builds
 * one instance of each analysis stage, sonification mapper, renderer, player and store as a field.
 * Loading a photo or project fills image, sourceImagePath, woodRegion and pith. Saving and the
 * canvas handles also need analysis. Sound presets come from four lists (custom, sound folder,
 * project, temporary), and the choice for each strategy is kept in selectedSoundPresets. Three
 * dispatcher timers run beside the audio player: a fast one for the playback marker and slower
 * ones for strategy previews and main playback.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TreeSong.Core;

namespace TreeSong;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recomputed from the current image whenever ResetEstimate_Click runs; its Centre becomes the
    /// new pith.
    /// </summary>
    private readonly IWoodRegionEstimator woodRegionEstimator = new WarmWoodRegionEstimator();
    private readonly RadialProfileSampler radialProfileSampler = new();
    private readonly IRingBoundaryDetector ringBoundaryDetector = new ContrastPeakRingBoundaryDetector();
    private readonly IAudioRenderer audioRenderer = new SynthAudioRenderer();
    private readonly NAudioPlayer audioPlayer = new();
    private readonly ISonificationMapper melodyMapper = new GrowthMelodyMapper();
    private readonly ISonificationMapper pulseMapper = new GrowthPulseMapper();
    private readonly ISonificationMapper droneMapper = new GrowthDroneMapper();
    private readonly CircularTextureMapper circularTextureMapper = new();
    private readonly CompassGrowthMapper compassGrowthMapper = new();
    private readonly ISonificationMapper circularTimeLoopMapper = new CircularTimeLoopMapper();
    private readonly ISonificationMapper ringSpectrogramMapper = new RingSpectrogramMapper();
    /// <summary>
    /// The constructor installs this as the canvas LayoutTransform, so zooming changes layout size
    /// and therefore the scroll extents.
    /// </summary>
    private readonly ScaleTransform imageScaleTransform = new(1, 1);
    private readonly WindowPlacementStore windowPlacementStore = new();
    private readonly SoundPresetStore soundPresetStore = new();
    private readonly ProjectStore projectStore = new();
    private readonly Stopwatch strategyPreviewStopwatch = new();
    private readonly Stopwatch mainPlaybackStopwatch = new();
    /// <summary>
    /// Each timeline starts as an empty array rather than null, so it can be read before any mix
    /// has been rendered.
    /// </summary>
    private IReadOnlyList<PlaybackMarkerSegment> playbackMarkerTimeline = Array.Empty<PlaybackMarkerSegment>();
    private IReadOnlyList<CircularPlaybackSegment> circularPlaybackTimeline = Array.Empty<CircularPlaybackSegment>();
    private IReadOnlyList<TextureAccentPlaybackSegment> textureAccentPlaybackTimeline = Array.Empty<TextureAccentPlaybackSegment>();
    private IReadOnlyList<CompassPlaybackSegment> compassPlaybackTimeline = Array.Empty<CompassPlaybackSegment>();
    private IReadOnlyList<SpectrogramPlaybackSegment> spectrogramPlaybackTimeline = Array.Empty<SpectrogramPlaybackSegment>();
    /// <summary>
    /// The four preset lists are kept apart: only customSoundPresets is written through
    /// soundPresetStore, and ResetEstimate_Click clears only the project and temporary lists.
    /// </summary>
    private List<SoundPreset> customSoundPresets = new();
    private List<SoundPreset> soundFolderPresets = new();
    private List<SoundPreset> projectSoundPresets = new();
    private List<SoundPreset> temporarySoundPresets = new();
    /// <summary>
    /// Keyed by the strategy name that the sliders, buttons and combo boxes carry in their Tag.
    /// </summary>
    private readonly Dictionary<string, SoundPreset> selectedSoundPresets = new();
    private ImageFrame? image;
    private string? sourceImagePath;
    private string? loadedProjectName;
    private string? loadedProjectManifestPath;
    private WoodRegion? woodRegion;
    private const double MinimumWoodRegionRadius = 30;
    private PixelPoint pith;
    private RingAnalysis? analysis;
    private bool isDraggingPith;
    private bool isDraggingAnalysisEndpoint;
    private bool isDraggingWoodRegion;
    private WoodRegionResizeDirection? woodRegionResizeDirection;
    /// <summary>
    /// Set by a canvas press that hits neither handle; the click point and scroll offsets saved
    /// with it are the reference for what follows.
    /// </summary>
    private bool isPendingImagePan;
    private bool isPanningImage;
    private PixelPoint woodRegionDragOffset;
    private Point imageDragStart;
    private Point imageClickPoint;
    private double imageDragStartHorizontalOffset;
    private double imageDragStartVerticalOffset;
    /// <summary>
    /// Cleared to null when the angle slider moves or the estimate is reset.
    /// </summary>
    private PixelPoint? analysisEndpoint;
    /// <summary>
    /// When set, AngleSlider_ValueChanged does nothing, so code that moves controls does not start
    /// a reanalysis.
    /// </summary>
    private bool isUpdatingControls;
    /// <summary>
    /// When set, SoundPreset_SelectionChanged ignores selection changes, so code that sets a combo
    /// box does not trigger a preview.
    /// </summary>
    private bool isUpdatingSoundPresets;
    private readonly DispatcherTimer playbackMarkerTimer;
    private readonly DispatcherTimer strategyPreviewTimer;
    private readonly DispatcherTimer mainPlaybackTimer;
    private double growthDronePlaybackEndSeconds;
    private Button? activeStrategyPreviewButton;
    private bool isPlayingCurrentMix;
    private bool isPreparingCurrentMix;
    /// <summary>
    /// Set when the angle slider is pressed during mix playback and consumed when the slider is
    /// released, so the mix restarts along the new path.
    /// </summary>
    private bool restartCurrentMixAfterAnalysisPathMove;
    /// <summary>
    /// Both sources are cancelled in Window_Closing so that background render or export work is
    /// told to stop when the window closes.
    /// </summary>
    private CancellationTokenSource? mixRenderCancellation;
    private CancellationTokenSource? videoExportCancellation;
    private VideoExportProgressWindow? videoExportProgressWindow;
    private TimeSpan strategyPreviewDuration;
    private TimeSpan mainPlaybackDuration;
    private PixelPoint playbackMarkerOrigin;
    private double playbackMarkerAngleRadians;

    public MainWindow()
    {
        InitializeComponent();
        ImageCanvas.LayoutTransform = imageScaleTransform;
        // Render priority and a 33 ms interval give about 30 marker updates a second. The two 100
        // ms timers below only track preview and main-playback progress.
        playbackMarkerTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        playbackMarkerTimer.Tick += PlaybackMarkerTimer_Tick;
        strategyPreviewTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        strategyPreviewTimer.Tick += StrategyPreviewTimer_Tick;
        mainPlaybackTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        mainPlaybackTimer.Tick += MainPlaybackTimer_Tick;
        // Subscribed once here; the player is disposed in Window_Closing.
        audioPlayer.PlaybackStopped += AudioPlayer_PlaybackStopped;
        audioPlayer.PlaybackFailed += AudioPlayer_PlaybackFailed;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Placement, labels and presets are set up before anything loads, so a loaded project or
        // sample finds the controls ready.
        RestoreWindowPlacement();
        UpdateSoundSettingLabels();
        InitializeSoundPresets();

        var lastProjectPath = windowPlacementStore.LoadLastProjectPath();
        // A remembered project that loads successfully ends startup here; otherwise the remembered
        // path is cleared and the bundled sample photo is shown instead.
        if (!string.IsNullOrWhiteSpace(lastProjectPath) && LoadProject(lastProjectPath))
            return;

        windowPlacementStore.SaveLastProjectPath(null);
        TryLoadSample("nashville-tree-conservation-corps-tree-rings-how-they-form-what-they-tell-us-tn.png");
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Pending mix renders and video exports are cancelled before anything else is saved or
        // disposed.
        mixRenderCancellation?.Cancel();
        videoExportCancellation?.Cancel();
        // RestoreBounds is the normal-state rectangle, so a maximized or minimized window still
        // stores a usable size and position.
        var bounds = RestoreBounds;
        windowPlacementStore.Save(new WindowPlacement(bounds.Width, bounds.Height, bounds.Left, bounds.Top));
        // This is null when no project was saved or opened, which makes the next launch start from
        // the sample.
        windowPlacementStore.SaveLastProjectPath(loadedProjectManifestPath);
        StopPlaybackMarker();
        ResetStrategyPreviewButton();
        SetMainPlaybackButton(false);
        audioPlayer.Dispose();
    }

    private void OpenPhoto_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image files|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|All files|*.*"
        };

        // ShowDialog returns bool?, so only an explicit true counts as a chosen file.
        if (dialog.ShowDialog(this) == true)
        {
            LoadImage(dialog.FileName, null, null, null);
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow().ShowDialog();
    }

    private void OpenHelp_Click(object sender, RoutedEventArgs e)
    {
        const string helpUrl = "https://torledorsoftware.net/treesong/help.html";
        // UseShellExecute must be true for a URL to open in the default browser, because
        // Process.Start does not treat it as an executable.
        Process.Start(new ProcessStartInfo(helpUrl) { UseShellExecute = true });
    }

    private void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        // A project needs the photo path as well as the estimated region and a finished analysis,
        // so all four must be present.
        if (image == null || woodRegion == null || analysis == null || string.IsNullOrWhiteSpace(sourceImagePath))
        {
            StatusText.Text = "Open a photo before saving a TreeSong project.";
            return;
        }

        // The suggested name is the current project name or, failing that, the photo file name
        // without extension; for example "oak.jpg" suggests "oak".
        var saveWindow = new ProjectSaveWindow(loadedProjectName ?? Path.GetFileNameWithoutExtension(sourceImagePath))
        {
            Owner = this
        };
        if (saveWindow.ShowDialog() != true || string.IsNullOrWhiteSpace(saveWindow.ProjectDirectory))
            return;

        try
        {
            projectStore.Save(saveWindow.ProjectDirectory, sourceImagePath, CreateProject());
            // These fields are assigned only after Save returns, so a failed save leaves the
            // previous project name and manifest path in place.
            loadedProjectName = Path.GetFileName(saveWindow.ProjectDirectory);
            // This manifest path is what Window_Closing remembers for the next launch.
            loadedProjectManifestPath = Path.Combine(saveWindow.ProjectDirectory, ProjectStore.ManifestFileName);
            UpdateTitle();
            StatusText.Text = $"Saved a self-contained project in {saveWindow.ProjectDirectory}.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not save the project: {ex.Message}";
        }
    }

    private void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "TreeSong projects|project.json|JSON files|*.json",
            InitialDirectory = ProjectSaveWindow.DefaultProjectsDirectory
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // The return value is ignored here; only Window_Loaded uses it to decide whether to fall
        // back to the sample.
        LoadProject(dialog.FileName);
    }

    private void NashvilleSample_Click(object sender, RoutedEventArgs e)
    {
        TryLoadSample("nashville-tree-conservation-corps-tree-rings-how-they-form-what-they-tell-us-tn.png");
    }

    private void StockcakeSample_Click(object sender, RoutedEventArgs e)
    {
        TryLoadSample("tree-ring-close-up-stockcake.jpg");
    }

    private void ResetEstimate_Click(object sender, RoutedEventArgs e)
    {
        if (image == null)
            return;

        // A full reset: the region is re-estimated, the pith moves to its centre, any dragged
        // endpoint is dropped and the mix settings go back to default. Project and temporary
        // presets and all selections are cleared, and each strategy's combo box is rebuilt with
        // nothing preselected before reanalysis.
        woodRegion = woodRegionEstimator.Estimate(image);
        pith = woodRegion.Centre;
        analysisEndpoint = null;
        RestoreMixSettings(SonificationMixSettings.Default);
        projectSoundPresets.Clear();
        temporarySoundPresets.Clear();
        selectedSoundPresets.Clear();
        foreach (var strategyName in GetStrategyNames())
            RefreshSoundPresetComboBox(strategyName, null, null);

        Reanalyze("Restored the automatic estimate and default sound settings.");
    }

    private void AngleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The isUpdatingControls guard stops this handler reacting when code sets the slider, for
        // example while restoring settings.
        if (isUpdatingControls || image == null)
            return;

        analysisEndpoint = null;
        Reanalyze("Updated the radial growth path.");
    }

    private void AngleSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // OR-assignment keeps a flag that is already set, and records whether the mix was playing
        // when the press began.
        restartCurrentMixAfterAnalysisPathMove |= isPlayingCurrentMix;
    }

    private async void AngleSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        await RestartCurrentMixAfterAnalysisPathMoveAsync();
    }

    private void SoundSettingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only the labels update while the value changes. Previews run on mouse-up or key-up, so
        // dragging does not start a new preview at every step.
        UpdateSoundSettingLabels();
    }

    private void SoundSettingSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        PreviewSoundSetting(sender);
    }

    private void SoundSettingSlider_KeyUp(object sender, KeyEventArgs e)
    {
        // Only keys that move a slider's value trigger a preview.
        if (e.Key is Key.Left or Key.Right or Key.PageUp or Key.PageDown or Key.Home or Key.End)
        {
            PreviewSoundSetting(sender);
        }
    }

    private void PreviewSoundSetting(object sender)
    {
        if (sender is Slider { Tag: string strategyName })
        {
            // The strategy's volume slider value is converted with ToGain, so the preview plays at
            // the level the mix would use.
            PlaySoundPresetPreview(
                strategyName,
                GetSelectedSoundPreset(strategyName),
                SonificationMixSettings.ToGain(GetStrategyVolumeSlider(strategyName).Value),
                GetStrategyPreviewButton(strategyName));
        }
    }

    private void SoundPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by code are ignored, as are items that are not SoundPreset values.
        if (isUpdatingSoundPresets ||
            sender is not ComboBox { Tag: string strategyName } comboBox  ||
            comboBox.SelectedItem is not SoundPreset preset)
        {
            return;
        }

        selectedSoundPresets[strategyName] = preset;
        // The preview plays at gain 1, whatever the strategy's volume slider says.
        PlaySoundPresetPreview(strategyName, preset, 1, GetStrategyPreviewButton(strategyName));
    }

    private void PreviewStrategy_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string strategyName } button)
            return;

        // A second click on the button whose preview is playing stops it. Any other click starts a
        // preview for that strategy.
        if (button == activeStrategyPreviewButton && audioPlayer.IsPlaying)
        {
            audioPlayer.Stop();
            ResetStrategyPreviewButton();
            StatusText.Text = $"Stopped the {strategyName.ToLowerInvariant()} preview.";
            return;
        }

        PlaySoundPresetPreview(strategyName, GetSelectedSoundPreset(strategyName), 1, button);
    }

    private void AdvancedSound_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string strategyName })
            return;

        var selectedPreset = GetSelectedSoundPreset(strategyName);
        // All playback and its UI state are stopped before the modal dialog opens, so nothing
        // keeps playing while it is open.
        if (audioPlayer.IsPlaying)
        {
            audioPlayer.Stop();
            StopPlaybackMarker();
            ResetStrategyPreviewButton();
            SetMainPlaybackButton(false);
        }

        var window = new SoundSettingsWindow(selectedPreset, soundPresetStore, windowPlacementStore)
        {
            Owner = this
        };
        if (window.ShowDialog() != true)
            return;

        if (window.DeletePreset)
        {
            // Deletion matches on strategy and name in both the custom and temporary lists, and
            // only the custom list is persisted.
            customSoundPresets.RemoveAll(candidate => candidate.StrategyName == strategyName && candidate.Name == selectedPreset.Name);
            temporarySoundPresets.RemoveAll(candidate => candidate.StrategyName == strategyName && candidate.Name == selectedPreset.Name);
            soundPresetStore.Save(customSoundPresets);
            RefreshSoundPresetComboBox(strategyName, null, null);
            return;
        }

        if (!string.IsNullOrWhiteSpace(window.SavePresetName))
        {
            var savedPreset = SaveCustomPreset(strategyName, window.SavePresetName, window.Voice);
            // A saved preset replaces any temporary edit for this strategy.
            temporarySoundPresets.RemoveAll(candidate => candidate.StrategyName == strategyName);
            soundPresetStore.Save(customSoundPresets);
            RefreshSoundPresetComboBox(strategyName, savedPreset.Name, null);
        }
        else
        {
            // Without a save name, the edited voice becomes the strategy's single temporary
            // preset. It keeps the chosen name or the selected preset's name, and is not
            // persisted.
            var presetName = string.IsNullOrWhiteSpace(window.PresetName) ? selectedPreset.Name : window.PresetName;
            var temporaryPreset = new SoundPreset(strategyName, presetName, window.Voice, IsBuiltIn: false);
            temporarySoundPresets.RemoveAll(candidate => candidate.StrategyName == strategyName);
            temporarySoundPresets.Add(temporaryPreset);
            RefreshSoundPresetComboBox(strategyName, null, temporaryPreset);
        }
    }

    private SoundPreset SaveCustomPreset(string strategyName, string presetName, SoundVoice voice)
    {
        // A preset with the same strategy and name is replaced in its place by the voice just
        // edited. This also keeps names unique.
        var existingIndex = customSoundPresets.FindIndex(candidate =>
            candidate.StrategyName == strategyName && candidate.Name == presetName);
        var preset = new SoundPreset(strategyName, presetName, voice, IsBuiltIn: false);
        if (existingIndex >= 0)
            customSoundPresets[existingIndex] = preset;
        else
            customSoundPresets.Add(preset);
        return preset;
    }

    private async void RandomizeSonification_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a mix is still being prepared, so a second click cannot start an
        // overlapping render.
        if (isPreparingCurrentMix)
            return;

        // The same Random instance feeds both the mix settings and the preset picks.
        var random = Random.Shared;
        var mix = SonificationMixRandomizer.Create(random);
        MelodyCheckBox.IsChecked = mix.MelodyEnabled;
        PulseCheckBox.IsChecked = mix.PulseEnabled;
        DroneCheckBox.IsChecked = mix.DroneEnabled;
        CircularTextureCheckBox.IsChecked = mix.CircularTextureEnabled;
        CompassGrowthCheckBox.IsChecked = mix.CompassGrowthEnabled;
        CircularTimeLoopCheckBox.IsChecked = mix.CircularTimeLoopEnabled;
        RingSpectrogramCheckBox.IsChecked = mix.RingSpectrogramEnabled;
        MelodyVolumeSlider.Value = mix.MelodyLevel;
        PulseVolumeSlider.Value = mix.PulseLevel;
        DroneVolumeSlider.Value = mix.DroneLevel;
        CircularTextureVolumeSlider.Value = mix.CircularTextureLevel;
        CompassGrowthVolumeSlider.Value = mix.CompassGrowthLevel;
        CircularTimeLoopVolumeSlider.Value = mix.CircularTimeLoopLevel;
        RingSpectrogramVolumeSlider.Value = mix.RingSpectrogramLevel;
        // The mix stores lengths in seconds while the sliders use milliseconds; for example, 0.25
        // s becomes 250.
        PulseLengthSlider.Value = mix.PulseLengthSeconds * 1000;
        CircularTextureLengthSlider.Value = mix.TextureAccentLengthSeconds * 1000;
        CircularTimeLoopLengthSlider.Value = mix.TimeLoopStepLengthSeconds * 1000;
        RingSpectrogramLengthSlider.Value = mix.SpectrogramBandLengthSeconds * 1000;
        TempoSlider.Value = mix.TempoBpm;
        RandomizeSoundPresetSelections(random);
        UpdateSoundSettingLabels();
        await PlayCurrentMixAsync("Randomized a restrained tree-music mix and sound selections, then started playback.");
    }

    private void RandomizeSoundPresetSelections(Random random)
    {
        // The flag stops each random pick from starting a preview; the finally block clears it
        // even if a pick throws.
        isUpdatingSoundPresets = true;
        try
        {
            foreach (var strategyName in GetStrategyNames())
            {
                var comboBox = GetSoundPresetComboBox(strategyName);
                // A strategy with no presets is skipped, because Next(0) would pick no valid
                // index.
                if (comboBox.Items.Count == 0)
                    continue;

                var preset = (SoundPreset)comboBox.Items[random.Next(comboBox.Items.Count)];
                comboBox.SelectedItem = preset;
                // The dictionary is updated here because the suppressed SelectionChanged handler
                // will not do it.
                selectedSoundPresets[strategyName] = preset;
            }
        }
        finally
        {
            isUpdatingSoundPresets = false;
        }
    }

    private void ImageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (image == null || woodRegion == null)
            return;

        Point point = e.GetPosition(ImageCanvas);
        // Positions taken relative to ImageCanvas are in its own unscaled coordinates, so the
        // 16-unit grab radius grows on screen as the image is zoomed. The pith is tested first and
        // wins when both handles are within reach.
        if (Distance(point, pith) <= 16)
        {
            isDraggingPith = true;
            ImageCanvas.CaptureMouse();
            return;
        }

        if (analysis != null && Distance(point, GetAnalysisEndpoint()) <= 16)
        {
            isDraggingAnalysisEndpoint = true;
            ImageCanvas.CaptureMouse();
            return;
        }

        imageClickPoint = point;
        // The drag start is measured against the scroll viewer, which stays put while its content
        // scrolls, unlike the canvas.
        imageDragStart = e.GetPosition(ImageScrollViewer);
        imageDragStartHorizontalOffset = ImageScrollViewer.HorizontalOffset;
        imageDragStartVerticalOffset = ImageScrollViewer.VerticalOffset;
        isPendingImagePan = true;
        // Capturing the mouse keeps move and release events coming to the canvas even when the
        // pointer leaves it.
        ImageCanvas.CaptureMouse();
    }
}
