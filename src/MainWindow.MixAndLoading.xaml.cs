/*
 * Turns the detected ring boundaries into a multi-layer tree-music mix, drives the playback and
 * preview controls, and loads images or saved projects into the window. TryCreateSelectedLayers
 * builds each checked layer through AddSelectedLayer, which gets events from a mapper, applies
 * tempo and the chosen voice, and pairs the layer with a slider gain. RepeatSelectedLayers then
 * tiles loop-enabled layers so they span the other layers. Playback state lives in
 * isPlayingCurrentMix, a stopwatch and a duration; SetMainPlaybackButton sets or clears it, and
 * both the timer tick and the player's stopped event end playback through
 * CompleteCurrentMixPlayback. LoadImage either estimates a fresh wood region and pith or restores
 * a saved project's geometry, boundaries and mix settings.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TreeSong.Core;

namespace TreeSong;

public partial class MainWindow
{
    /// <summary>
    /// Returns a short fixed phrase for each strategy name, and throws for any other name. Pulse,
    /// texture, time-loop and spectrogram note lengths come from settings; the other lengths are
    /// fixed. For example, Compass growth index 2 uses semitone 7: 220 × 2^(7/12) ≈ 329.6 Hz,
    /// starting at 0.44 s. Ring spectrogram makes 12 steps × 4 bands = 48 events, with band 0 at
    /// −12 semitones (110 Hz) and band 3 at 0 (220 Hz).
    /// </summary>
    private static IReadOnlyList<MusicalEvent> CreateFallbackPreviewEvents(
        string strategyName,
        SonificationSettings settings)
    {
        return strategyName switch
        {
            "Growth melody" =>
            [
                new MusicalEvent(0.0, 0.50, 220.00, 0.55, SynthTone.Pluck),
                new MusicalEvent(0.46, 0.65, 277.18, 0.50, SynthTone.Pluck),
                new MusicalEvent(1.06, 0.42, 329.63, 0.48, SynthTone.Pluck)
            ],
            "Growth pulse" => Enumerable.Range(0, 8).Select(
                index => new MusicalEvent(
                    index * 0.34,
                    settings.PulseLengthSeconds,
                    110.00,
                    0.45,
                    SynthTone.Pulse)).ToArray(),
            "Growth drone" =>
            [
                new MusicalEvent(0.0, 3.00, 110.00, 0.32, SynthTone.Pad),
                new MusicalEvent(0.15, 2.85, 165.00, 0.18, SynthTone.Pad)
            ],
            "Circular texture" => (new[] { 0.08, 0.43, 0.79, 1.12, 1.58, 1.95, 2.31, 2.67 })
                .Select((start, index) => new MusicalEvent(
                    start,
                    settings.TextureAccentLengthSeconds,
                    110.0 + (index % 4) * 28.0,
                    0.16,
                    SynthTone.Pulse)).ToArray(),
            "Compass growth" => Enumerable.Range(0, 8).Select(
                index => new MusicalEvent(
                    index * 0.22,
                    0.46,
                    220.0 * Math.Pow(2.0, new[] { 0, 4, 7, 12, 2, 9, 14, 16 }[index] / 12.0),
                    0.12,
                    SynthTone.Pluck)).ToArray(),
            "Circular time loop" => Enumerable.Range(0, 16).Select(
                index => new MusicalEvent(
                    index * 0.17,
                    settings.TimeLoopStepLengthSeconds,
                    220.0 * Math.Pow(2.0, ((index % 6) * 2) / 12.0),
                    0.09,
                    SynthTone.Pulse)).ToArray(),
            "Ring spectrogram" => Enumerable.Range(0, 12).SelectMany(
                step => Enumerable.Range(0, 4).Select(
                    band => new MusicalEvent(
                        step * 0.16,
                        settings.SpectrogramBandLengthSeconds,
                        220.0 * Math.Pow(2.0, (-12 + (band * 4)) / 12.0),
                        0.07,
                        SynthTone.Pad))).ToArray(),
            _ => throw new ArgumentOutOfRangeException(nameof(strategyName))
        };
    }

    /// <summary>
    /// Returns false, leaving the list empty and setting a status message, when fewer than two
    /// boundaries exist or when no selected layer produced events.
    /// </summary>
    private bool TryCreateSelectedLayers(out List<(SoundLayer Layer, double Gain)> layers)
    {
        // Assigned before any check so a failed call still hands back an empty list rather than an
        // unassigned one.
        layers = [];

        if (analysis is null || analysis.Boundaries.Count < 2)
        {
            StatusText.Text = "Find or add at least two ring boundaries before playing or exporting tree music.";
            return false;
        }

        var settings = CreateSonificationSettings();
        AddSelectedLayer(layers, MelodyCheckBox, MelodyVolumeSlider, melodyMapper, settings);
        AddSelectedLayer(layers, PulseCheckBox, PulseVolumeSlider, pulseMapper, settings);
        AddSelectedLayer(layers, DroneCheckBox, DroneVolumeSlider, droneMapper, settings);
        AddSelectedLayer(layers, CircularTextureCheckBox, CircularTextureVolumeSlider, circularTextureMapper, settings);
        AddSelectedLayer(layers, CompassGrowthCheckBox, CompassGrowthVolumeSlider, compassGrowthMapper, settings);
        AddSelectedLayer(layers, CircularTimeLoopCheckBox, CircularTimeLoopVolumeSlider, circularTimeLoopMapper, settings);
        AddSelectedLayer(layers, RingSpectrogramCheckBox, RingSpectrogramVolumeSlider, ringSpectrogramMapper, settings);
        // Runs only after every layer is added, because looping layers are stretched to the end
        // time of the non-looping ones.
        RepeatSelectedLayers(layers, settings);

        if (layers.Count != 0)
        {
            return true;
        }

        // With nothing to play, any mix already sounding is stopped and the button is reset, so
        // the old mix does not keep going.
        audioPlayer.Stop();
        StopPlaybackMarker();
        SetMainPlaybackButton(false);
        StatusText.Text = "Select at least one sound layer to play or export.";
        return false;
    }

    /// <summary>
    /// Only layers that are both selected and loop-enabled get repeated; the others are left as
    /// they are.
    /// </summary>
    private void RepeatSelectedLayers(List<(SoundLayer Layer, double Gain)> layers, SonificationSettings settings)
    {
        var repeatingLayerNames = new List<string>();
        if (CircularTextureLoopCheckBox.IsChecked == true)
        {
            repeatingLayerNames.Add(circularTextureMapper.Name);
        }

        if (CircularTimeLoopRepeatCheckBox.IsChecked == true)
        {
            repeatingLayerNames.Add(circularTimeLoopMapper.Name);
        }

        if (RingSpectrogramLoopCheckBox.IsChecked == true)
        {
            repeatingLayerNames.Add(ringSpectrogramMapper.Name);
        }

        // Names are matched against layer names, so a loop checkbox for an unselected layer has no
        // effect.
        var repeatingLayers = layers.Where(layer => repeatingLayerNames.Contains(layer.Layer.Name)).ToArray();
        if (repeatingLayers.Length == 0)
        {
            return;
        }

        var growthLayers = layers.Where(
            layer => layer.Layer.Name == melodyMapper.Name || layer.Layer.Name == pulseMapper.Name);
        // End time is start plus duration. Pulse counts here alongside melody. DefaultIfEmpty
        // yields 0 rather than letting Max throw when neither layer is present.
        var melodyDuration = growthLayers.SelectMany(layer => layer.Layer.Events)
            .Select(soundEvent => soundEvent.StartSeconds + soundEvent.DurationSeconds)
            .DefaultIfEmpty(0.0)
            .Max();
        var nonLoopingDuration = layers.Where(layer => !repeatingLayerNames.Contains(layer.Layer.Name))
            .SelectMany(layer => layer.Layer.Events)
            .Select(soundEvent => soundEvent.StartSeconds + soundEvent.DurationSeconds)
            .DefaultIfEmpty(0.0)
            .Max();
        // Picks the target length in order: the melody/pulse end, then the longest end among the
        // other non-looping layers, and finally four loops of the longest looping layer when
        // nothing else has events.
        var targetDuration = melodyDuration > 0
            ? melodyDuration
            : nonLoopingDuration > 0
                ? nonLoopingDuration
                : repeatingLayers.Select(layer => GetLayerLoopDurationSeconds(layer.Layer, settings)).Max() * 4.0;

        for (var index = 0; index < layers.Count; index++)
        {
            var (layer, gain) = layers[index];
            if (!repeatingLayerNames.Contains(layer.Name))
            {
                continue;
            }

            var loopDurationSeconds = GetLayerLoopDurationSeconds(layer, settings);
            // Rounds up so the loops reach the target, with at least one pass. For a 10 s target
            // and a 2.88 s loop, ceil(3.47) gives 4 passes, starting at 0, 2.88, 5.76 and 8.64 s.
            var repeatCount = Math.Max(1, (int)Math.Ceiling(targetDuration / loopDurationSeconds));
            // Copies are spaced by the computed loop length, not by the layer's own last event
            // end, and each layer keeps its gain.
            layers[index] = (layer with
            {
                Events = Enumerable.Range(0, repeatCount)
                    .SelectMany(repeat =>
                        layer.Events.Select(
                            soundEvent => soundEvent with
                            {
                                StartSeconds = soundEvent.StartSeconds + (repeat * loopDurationSeconds)
                            }))
                    .ToArray()
            }, gain);
        }
    }

    /// <summary>
    /// tempoScale is the default BPM divided by the current BPM, so doubling the tempo halves each
    /// loop. The analysis! dereferences rely on the caller having already checked the analysis.
    /// </summary>
    private double GetLayerLoopDurationSeconds(SoundLayer layer, SonificationSettings settings)
    {
        var tempoScale = SonificationSettings.Default.TempoBpm / settings.TempoBpm;
        if (layer.Name == circularTextureMapper.Name)
        {
            // Counts only boundaries at 3 px or more, capped at 12. With 20 such boundaries at the
            // default tempo the loop is 12 × 0.72 = 8.64 s.
            var accentCount = Math.Min(analysis!.Boundaries.Count(boundary => boundary.DistancePixels >= 3), 12);
            return accentCount * 0.72 * tempoScale;
        }

        if (layer.Name == circularTimeLoopMapper.Name)
        {
            var eventsPerRevolution = Math.Min(
                analysis!.Boundaries.Count(boundary => boundary.DistancePixels >= 3),
                10);
            return eventsPerRevolution * 0.9 * tempoScale;
        }

        // Any layer name that is neither texture nor time loop falls through to the spectrogram
        // formula.
        return RingSpectrogramMapper.TimeSteps * 0.16 * tempoScale;
    }

    private void StopCurrentMix()
    {
        // Cancels any mix still being rendered before silencing the player, so a finishing render
        // does not start playback after Stop.
        mixRenderCancellation?.Cancel();
        audioPlayer.Stop();
        StopPlaybackMarker();
        ResetStrategyPreviewButton();
        SetMainPlaybackButton(false);
        StatusText.Text = "Stopped playback.";
    }

    private void MainPlaybackTimer_Tick(object? sender, EventArgs e)
    {
        UpdatePlaybackProgress();

        // Either the expected length passing or the player going quiet ends the mix.
        if (isPlayingCurrentMix
            && (mainPlaybackStopwatch.Elapsed >= mainPlaybackDuration || !audioPlayer.IsPlaying))
        {
            CompleteCurrentMixPlayback();
        }
    }

    private void AudioPlayer_PlaybackStopped(object? sender, EventArgs e)
    {
        // The completion check runs on the UI thread at Send priority. Both flags are read when
        // the callback runs, not when the event was raised.
        Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
        {
            if (isPlayingCurrentMix && !audioPlayer.IsPlaying)
            {
                CompleteCurrentMixPlayback();
            }
        }));
    }

    /// <summary>
    /// The failure message is marshalled to the UI thread, and the playback and preview controls
    /// are returned to idle.
    /// </summary>
    private void AudioPlayer_PlaybackFailed(object? sender, AudioPlaybackFailedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            StopPlaybackMarker();
            ResetStrategyPreviewButton();
            SetMainPlaybackButton(false);
            StatusText.Text = "Could not play audio: " + e.Exception.Message;
        }));
    }

    private void CompleteCurrentMixPlayback()
    {
        // This guard lets the timer tick and the stopped event both call here while the stop work
        // happens once.
        if (!isPlayingCurrentMix)
        {
            return;
        }

        audioPlayer.Stop();
        StopPlaybackMarker();
        SetMainPlaybackButton(false);
    }

    /// <summary>
    /// Turning playback off clears the stopwatch and duration. That makes UpdatePlaybackProgress a
    /// no-op until a caller sets a new duration before passing true.
    /// </summary>
    private void SetMainPlaybackButton(bool isPlaying)
    {
        isPlayingCurrentMix = isPlaying;
        if (isPlaying)
        {
            PlayTreeMusicButton.Content = "■ Stop";
            PlayTreeMusicButton.ToolTip = "Stop tree music playback.";
            // Progress shows at once only if the duration and stopwatch were set before this call;
            // otherwise it appears on a later tick.
            UpdatePlaybackProgress();
            mainPlaybackTimer.Start();
        }
        else
        {
            mainPlaybackTimer.Stop();
            mainPlaybackStopwatch.Reset();
            mainPlaybackDuration = TimeSpan.Zero;
            PlaybackProgressPanel.Visibility = Visibility.Hidden;
            PlaybackProgressBar.Value = 0;
            PlaybackPositionText.Text = string.Empty;
            PlayTreeMusicButton.Content = "▶ Play tree music";
            PlayTreeMusicButton.ToolTip = "Play the selected tree-music layers.";
        }
    }

    private void UpdatePlaybackProgress()
    {
        // A zero duration also returns early, which avoids dividing by zero below.
        if (!isPlayingCurrentMix || mainPlaybackDuration <= TimeSpan.Zero)
        {
            return;
        }

        var elapsed = mainPlaybackStopwatch.Elapsed;
        // The elapsed time is clamped so the bar fraction never exceeds 1 when a tick lands after
        // the end.
        if (elapsed > mainPlaybackDuration)
        {
            elapsed = mainPlaybackDuration;
        }

        PlaybackProgressPanel.Visibility = Visibility.Visible;
        // The value is a 0–1 fraction. For example, 45 s of 120 s gives 0.375 and the text "0:45 /
        // 2:00".
        PlaybackProgressBar.Value = elapsed.TotalSeconds / mainPlaybackDuration.TotalSeconds;
        PlaybackPositionText.Text = $"{FormatPlaybackTime(elapsed)} / {FormatPlaybackTime(mainPlaybackDuration)}";
    }

    private static string FormatPlaybackTime(TimeSpan time)
    {
        // Minutes are not wrapped into hours, so 75 min 5 s prints as "75:05".
        return $"{(int)time.TotalMinutes}:{time.Seconds:D2}";
    }

    private void SetMixPreparationState(bool isPreparing)
    {
        // The play button's text is not restored when preparation ends; it keeps "… Preparing"
        // until SetMainPlaybackButton sets it.
        isPreparingCurrentMix = isPreparing;
        PlayTreeMusicButton.IsEnabled = !isPreparing;
        RandomizeSonificationButton.IsEnabled = !isPreparing;

        if (isPreparing)
        {
            PlayTreeMusicButton.Content = "… Preparing";
            PlayTreeMusicButton.ToolTip = "Preparing the selected tree-music layers.";
            RandomizeSonificationButton.Content = "… Preparing";
            RandomizeSonificationButton.ToolTip = "Preparing the selected tree-music layers.";
        }
        else
        {
            RandomizeSonificationButton.Content = "Randomize";
            RandomizeSonificationButton.ToolTip =
                "Chooses a restrained tempo, layer combination, sound selections, levels, and sound lengths for a fresh tree-music mix.";
        }
    }

    /// <summary>
    /// Only enables or disables the four buttons; button text and the preparing flag are left
    /// unchanged.
    /// </summary>
    private void SetVideoExportState(bool isExporting)
    {
        PlayTreeMusicButton.IsEnabled = !isExporting;
        RandomizeSonificationButton.IsEnabled = !isExporting;
        ExportSongButton.IsEnabled = !isExporting;
        ExportVideoButton.IsEnabled = !isExporting;
    }

    private void SetVideoExportProgress(
        string message,
        double maximum,
        double value,
        bool isIndeterminate)
    {
        // Does nothing when no progress window is open.
        videoExportProgressWindow?.SetProgress(message, maximum, value, isIndeterminate);
    }

    private void UpdateVideoFrameProgress(int completed, int frameCount)
    {
        // N0 adds group separators from the current culture, such as 1,234 / 3,600.
        var message = $"Rendering video frames… {completed:N0} / {frameCount:N0}";
        SetVideoExportProgress(message, frameCount, completed, false);
        StatusText.Text = message;
    }

    private void StrategyPreviewTimer_Tick(object sender, EventArgs e)
    {
        // The preview ends when the player stops on its own or when its allotted time has passed.
        if (!audioPlayer.IsPlaying || strategyPreviewStopwatch.Elapsed >= strategyPreviewDuration)
        {
            audioPlayer.Stop();
            ResetStrategyPreviewButton();
        }
    }

    private void ResetStrategyPreviewButton()
    {
        strategyPreviewTimer.Stop();
        strategyPreviewStopwatch.Reset();
        strategyPreviewDuration = TimeSpan.Zero;
        // The button's Tag carries the strategy name; without a string Tag, the button's text is
        // not restored.
        if (activeStrategyPreviewButton is not null
            && activeStrategyPreviewButton.Tag is string strategyName)
        {
            activeStrategyPreviewButton.Content = "▶";
            activeStrategyPreviewButton.ToolTip = $"Preview a short {strategyName} phrase with the selected sound.";
        }

        activeStrategyPreviewButton = null;
    }

    private void AddSelectedLayer(
        List<(SoundLayer Layer, double Gain)> layers,
        CheckBox checkBox,
        Slider volumeSlider,
        ISonificationMapper mapper,
        SonificationSettings settings)
    {
        // Skipped when the layer is unchecked or there is no analysis yet.
        if (checkBox.IsChecked != true || analysis is null)
        {
            return;
        }

        // The mapper reads the image, wood region, pith and analysis. Tempo scaling is applied,
        // and the voice is replaced by the sound preset chosen for this mapper's name.
        var layer = SonificationTempo.Apply(
            mapper.CreateLayer(new SonificationSource(image, woodRegion, pith, analysis), settings),
            settings) with
        {
            Voice = GetSelectedSoundPreset(mapper.Name).Voice
        };
        // Layers without events are dropped, so they do not count toward the "select at least one
        // layer" check.
        if (layer.Events.Count > 0)
        {
            layers.Add((layer, SonificationMixSettings.ToGain(volumeSlider.Value)));
        }
    }

    private SonificationSettings CreateSonificationSettings()
    {
        // The length sliders are in milliseconds and converted to seconds, so 250 becomes 0.25.
        // The second argument is fixed at 57.
        return new SonificationSettings(
            TempoSlider.Value,
            57,
            PulseLengthSlider.Value / 1000.0,
            CircularTextureLengthSlider.Value / 1000.0,
            CircularTimeLoopLengthSlider.Value / 1000.0,
            RingSpectrogramLengthSlider.Value / 1000.0);
    }

    private void TryLoadSample(string fileName)
    {
        // Samples are looked up in an "images" folder under the application's base directory.
        var path = Path.Combine(AppContext.BaseDirectory, "images", fileName);
        if (File.Exists(path))
        {
            LoadImage(path);
        }
        else
        {
            StatusText.Text = "The sample image is not available in this build. Open an image instead.";
        }
    }

    private bool LoadProject(string manifestPath)
    {
        try
        {
            var loadedProject = projectStore.Load(manifestPath);
            // The project's name is the name of the folder holding the manifest.
            var projectFolder = Path.GetDirectoryName(manifestPath)!;
            return LoadImage(
                loadedProject.ImageFileName,
                loadedProject,
                Path.GetFileName(projectFolder),
                manifestPath);
        }
        catch (Exception exception)
        {
            StatusText.Text = "Could not open that project: " + exception.Message;
            return false;
        }
    }

    private bool LoadImage(
        string path,
        TreeSongProject? savedProject = null,
        string? projectName = null,
        string? projectManifestPath = null)
    {
        try
        {
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // The path is parsed as an absolute URI.
            bitmapImage.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad decodes the whole file during EndInit, so the file is not kept open
            // afterwards. Freeze makes the bitmap read-only and usable from other threads.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            bitmapImage.Freeze();

            image = CreateImageFrame(bitmapImage);
            sourceImagePath = path;
            loadedProjectName = projectName;
            loadedProjectManifestPath = projectManifestPath;
            UpdateTitle();
            SourceImage.Source = bitmapImage;
            SourceImage.Width = image.Width;
            SourceImage.Height = image.Height;
            ImageCanvas.Width = image.Width;
            ImageCanvas.Height = image.Height;
            EmptyImageMessage.Visibility = Visibility.Collapsed;

            // Fitting is deferred to Loaded priority so it runs after layout has taken the new
            // canvas size.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FitImageToViewport));

            // A plain image gets an estimated wood region, a pith at its centre, no analysis
            // endpoint and a zero angle, followed by a full reanalysis.
            if (savedProject is null)
            {
                woodRegion = woodRegionEstimator.Estimate(image);
                pith = woodRegion.Centre;
                analysisEndpoint = null;
                // The flag is raised around the slider change so code watching it can tell this
                // apart from a user edit.
                isUpdatingControls = true;
                AngleSlider.Value = 0;
                isUpdatingControls = false;
                Reanalyze("Loaded " + Path.GetFileName(path) + " and estimated its wood region and pith.");
                return true;
            }

            woodRegion = savedProject.WoodRegion;
            pith = savedProject.Pith;
            analysisEndpoint = savedProject.AnalysisEndpoint;
            isUpdatingControls = true;
            // The saved angle is clamped into the slider's range before use.
            AngleSlider.Value = Math.Clamp(
                savedProject.AngleDegrees,
                AngleSlider.Minimum,
                AngleSlider.Maximum);
            isUpdatingControls = false;
            UpdateAngleFromAnalysisEndpoint();

            var profile = radialProfileSampler.SampleAngularBand(
                image,
                woodRegion,
                pith,
                AngleSlider.Value,
                GetAnalysisPathLength(),
                4.0,
                RadialBandAngles);
            // Detection is run only to get smoothed luminance for the resampled profile; the saved
            // boundaries replace the detected ones, sorted by distance from the pith.
            var regeneratedAnalysis = ringBoundaryDetector.Detect(profile);
            analysis = new RingAnalysis(
                profile,
                regeneratedAnalysis.SmoothedLuminance,
                savedProject.RingBoundaries
                    .OrderBy(boundary => boundary.DistancePixels)
                    .ToArray());

            // Mix settings and sound presets are restored before the overlay refresh.
            RestoreMixSettings(savedProject.Mix);
            RestoreProjectSoundPresets(savedProject.SoundPresets);
            RefreshOverlay();
            // The status names the image's parent folder rather than the image file.
            StatusText.Text = "Loaded " + Path.GetFileName(Path.GetDirectoryName(path)) +
                              " with its saved image setup and sound settings.";
            return true;
        }
        catch (Exception exception)
        {
            StatusText.Text = "Could not load that image: " + exception.Message;
            return false;
        }
    }

    private void UpdateSoundSettingLabels()
    {
        // Returns early while any label is still null, as happens while the window's XAML is being
        // loaded.
        if (MelodyLevelText is null
            || PulseLevelText is null
            || PulseLengthText is null
            || DroneLevelText is null
            || CircularTextureLevelText is null
            || CircularTextureLengthText is null
            || CompassGrowthLevelText is null
            || CircularTimeLoopLevelText is null
            || CircularTimeLoopLengthText is null
            || RingSpectrogramLevelText is null
            || RingSpectrogramLengthText is null
            || TempoText is null)
        {
            return;
        }

        MelodyLevelText.Text = $"{MelodyVolumeSlider.Value:0}%";
        PulseLevelText.Text = $"{PulseVolumeSlider.Value:0}%";
        PulseLengthText.Text = $"{PulseLengthSlider.Value:0} ms";
        DroneLevelText.Text = $"{DroneVolumeSlider.Value:0}%";
        CircularTextureLevelText.Text = $"{CircularTextureVolumeSlider.Value:0}%";
        CircularTextureLengthText.Text = $"{CircularTextureLengthSlider.Value:0} ms";
        CompassGrowthLevelText.Text = $"{CompassGrowthVolumeSlider.Value:0}%";
        CircularTimeLoopLevelText.Text = $"{CircularTimeLoopVolumeSlider.Value:0}%";
        CircularTimeLoopLengthText.Text = $"{CircularTimeLoopLengthSlider.Value:0} ms";
        RingSpectrogramLevelText.Text = $"{RingSpectrogramVolumeSlider.Value:0}%";
        RingSpectrogramLengthText.Text = $"{RingSpectrogramLengthSlider.Value:0} ms";
        TempoText.Text = $"{TempoSlider.Value:0} BPM";
    }

    private void UpdateTitle()
    {
        // A blank or whitespace project name shows just the application name.
        Title = string.IsNullOrWhiteSpace(loadedProjectName)
            ? "TreeSong"
            : $"TreeSong — {loadedProjectName}";
    }

    private void InitializeSoundPresets()
    {
        // Saved custom presets and sound-folder presets are loaded and temporary presets cleared
        // before the combo boxes are refreshed, because each refresh draws on these lists.
        customSoundPresets = soundPresetStore.Load().ToList();
        soundFolderPresets = soundPresetStore.LoadSoundFolderPresets(GetStrategyNames()).ToList();
        temporarySoundPresets.Clear();
        foreach (var strategyName in GetStrategyNames())
        {
            RefreshSoundPresetComboBox(strategyName);
        }
    }
}
