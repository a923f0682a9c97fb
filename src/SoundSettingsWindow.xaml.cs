/*
 * Lets the user edit one strategy's sound voice and preview it while editing. The constructor and
 * LoadVoice fill the controls from a SoundVoice, and CreateVoice reads them back and validates
 * them. Every control change goes through QueuePreview, which restarts a 250 ms timer, so a burst
 * of edits plays one short three-note preview when auto preview is on. The isLoading flag stops
 * previews and setting writes while the code itself sets control values. Save, Delete and Apply
 * validate where needed and close with DialogResult true, and SavePresetName or DeletePreset
 * record which action closed the window.
 */
using System;
using TreeSong.Core;

namespace TreeSong;

public partial class SoundSettingsWindow
{
    private readonly SoundPresetStore presetStore;
    private readonly WindowPlacementStore settingsStore;
    private readonly string strategyName;
    private readonly System.Windows.Threading.DispatcherTimer previewDebounceTimer;
    private string? samplePath;
    private readonly IAudioRenderer previewRenderer = new SynthAudioRenderer();
    private readonly NAudioPlayer previewPlayer = new();
    /// <summary>
    /// True while control values are assigned from code, so QueuePreview and AutoPreview_Changed do
    /// nothing during that time.
    /// </summary>
    private bool isLoading;

    public SoundSettingsWindow(SoundPreset preset, SoundPresetStore presetStore, WindowPlacementStore settingsStore)
    {
        InitializeComponent();
        this.presetStore = presetStore;
        this.settingsStore = settingsStore;
        strategyName = preset.StrategyName;
        previewDebounceTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        previewDebounceTimer.Tick += PreviewDebounceTimer_Tick;
        previewPlayer.PlaybackFailed += PreviewPlayer_PlaybackFailed;
        // Set before AutoPreviewCheckBox.IsChecked is assigned, so its change handler does not
        // write the value it just loaded back to settings. LoadVoice's finally block clears the
        // flag itself, so the assignments after that call run with the flag already false.
        isLoading = true;
        StrategyText.Text = strategyName + " sound";
        SynthVoiceComboBox.ItemsSource = Enum.GetValues<SynthVoiceKind>();
        AutoPreviewCheckBox.IsChecked = settingsStore.LoadAutoPreviewChanges();
        DeletePresetButton.Visibility = preset.IsBuiltIn ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        LoadVoice(preset.Voice);
        PresetNameTextBox.Text = preset.Name;
        isLoading = false;
    }

    /// <summary>
    /// Rebuilt from the controls on each read, so reading it can throw the same
    /// InvalidOperationException as CreateVoice.
    /// </summary>
    public SoundVoice Voice => CreateVoice();

    public string PresetName => PresetNameTextBox.Text.Trim();

    /// <summary>
    /// Set only by SavePreset_Click, to the trimmed name. It stays null when the window closes
    /// through Apply or Delete.
    /// </summary>
    public string? SavePresetName { get; private set; }

    public bool DeletePreset { get; private set; }

    private void LoadVoice(SoundVoice voice)
    {
        isLoading = true;
        try
        {
            samplePath = voice.SamplePath;
            // Index 1 means sample and any other index means synth. CreateVoice and
            // UpdateSourcePanels use the same mapping.
            SourceComboBox.SelectedIndex = voice.SourceKind == SoundSourceKind.Sample ? 1 : 0;
            SynthVoiceComboBox.SelectedItem = voice.SynthVoice;
            PitchSampleCheckBox.IsChecked = voice.PitchSample;
            RootNoteSlider.Value = voice.SampleRootMidiNote;
            // Written with "0.##" in invariant culture so ParseNonNegative can read it back. The
            // value is rounded, so 1.256 shows as "1.26" and is saved as 1.26.
            SampleStartTextBox.Text = voice.SampleStartSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            SampleLengthTextBox.Text = voice.SampleLengthSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            AttackSlider.Value = voice.AttackSeconds;
            ReleaseSlider.Value = voice.ReleaseSeconds;
            // Brightness and decay are stored as fractions but shown as percentages, so 0.35
            // becomes 35 here and CreateVoice divides by 100 again.
            BrightnessSlider.Value = voice.Brightness * 100;
            DecaySlider.Value = voice.Decay * 100;
            PitchSlider.Value = voice.PitchSemitones;
            VariationSlider.Value = voice.PitchVariationSemitones;
            SamplePathText.Text = string.IsNullOrWhiteSpace(samplePath) ? "No sample selected" : System.IO.Path.GetFileName(samplePath);
            UpdateLabels();
            UpdateSourcePanels();
        }
        finally { isLoading = false; }
    }

    private SoundVoice CreateVoice()
    {
        var source = SourceComboBox.SelectedIndex == 1 ? SoundSourceKind.Sample : SoundSourceKind.Synth;
        // Choosing the sample source without an imported path is an error. Callers either show
        // this message or, for auto preview, ignore it.
        if (source == SoundSourceKind.Sample && string.IsNullOrWhiteSpace(samplePath))
            throw new InvalidOperationException("Import a WAV sample before choosing the sample source.");
        // Falls back to FeltMallet if no synth voice is selected. The root note is truncated to an
        // int, so 60.7 becomes 60.
        return new(source, (SynthVoiceKind?)SynthVoiceComboBox.SelectedItem ?? SynthVoiceKind.FeltMallet, samplePath,
            PitchSampleCheckBox.IsChecked == true, (int)RootNoteSlider.Value,
            ParseNonNegative(SampleStartTextBox.Text, "Sample start offset"),
            ParseNonNegative(SampleLengthTextBox.Text, "Sample length"),
            AttackSlider.Value, ReleaseSlider.Value, BrightnessSlider.Value / 100, DecaySlider.Value / 100,
            PitchSlider.Value, VariationSlider.Value);
    }

    private static double ParseNonNegative(string text, string fieldName)
    {
        // Invariant culture, so "1.5" and "1e-3" parse but "1,5" and empty text fail. "NaN" and
        // infinity can parse, which is why the IsFinite check is needed.
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            || value < 0 || !double.IsFinite(value))
        {
            throw new InvalidOperationException(fieldName + " must be zero or a positive number.");
        }

        return value;
    }

    private void SourceComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { UpdateSourcePanels(); QueuePreview(); }

    private void UpdateSourcePanels()
    {
        // Change events can fire while InitializeComponent is still building the window, before
        // these named elements are assigned.
        if (SynthPanel is null || SamplePanel is null)
            return;
        var sample = SourceComboBox.SelectedIndex == 1;
        SynthPanel.Visibility = sample ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        SamplePanel.Visibility = sample ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void RootNoteSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e) { UpdateLabels(); QueuePreview(); }

    private void SoundSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e) { UpdateLabels(); QueuePreview(); }

    private void PreviewSetting_Changed(object sender, System.Windows.RoutedEventArgs e) => QueuePreview();

    private void PreviewTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => QueuePreview();

    private void AutoPreview_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Skipped during loading so the value the constructor just set is not saved again.
        if (isLoading)
            return;
        settingsStore.SaveAutoPreviewChanges(AutoPreviewCheckBox.IsChecked == true);
        if (AutoPreviewCheckBox.IsChecked == true)
            QueuePreview();
    }

    private void Preview_Click(object sender, System.Windows.RoutedEventArgs e) => PlayPreview(true);

    /// <summary>
    /// Goes through the dispatcher so the label is updated on the window's thread, whichever thread
    /// raises the event. The error text reuses the sample path label.
    /// </summary>
    private void PreviewPlayer_PlaybackFailed(object? sender, AudioPlaybackFailedEventArgs e)
        => Dispatcher.BeginInvoke(() => SamplePathText.Text = "Could not play preview: " + e.Exception.Message);

    private void QueuePreview()
    {
        // The null check covers events that fire during InitializeComponent, before the check box
        // exists.
        if (isLoading || AutoPreviewCheckBox is null || AutoPreviewCheckBox.IsChecked != true)
            return;
        // Stop followed by Start restarts the 250 ms interval. Edits 100 ms apart keep pushing the
        // tick back, so the preview plays 250 ms after the last change.
        previewDebounceTimer.Stop();
        previewDebounceTimer.Start();
    }

    private void PreviewDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped at once because a DispatcherTimer would otherwise tick again every 250 ms.
        previewDebounceTimer.Stop();
        PlayPreview(false);
    }

    /// <summary>
    /// showErrors is true for the Preview button, which shows a message box. It is false for auto
    /// preview, which drops errors silently, for example while a text field is briefly empty.
    /// </summary>
    private void PlayPreview(bool showErrors)
    {
        try
        {
            var voice = CreateVoice();
            // Three Pluck events at 220, 277.18 and 329.63 whose first arguments are 0, 0.34 and
            // 0.68. They are rendered with the voice being edited.
            var previewLayer = new SoundLayer("Sound preview", [
                new MusicalEvent(0, 0.32, 220, 0.55, SynthTone.Pluck), new MusicalEvent(0.34, 0.32, 277.18, 0.50, SynthTone.Pluck),
                new MusicalEvent(0.68, 0.50, 329.63, 0.48, SynthTone.Pluck)], voice);
            // The single preview layer is rendered at weight 1.0 and passed straight to the
            // player.
            previewPlayer.Play(previewRenderer.Render(new[] { (previewLayer, 1.0) }));
        }
        catch (Exception) when (!showErrors)
        {
        }
        catch (Exception exception)
        {
            _ = System.Windows.MessageBox.Show(this, exception.Message, "Could not preview sound",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void UpdateLabels()
    {
        // Same guard as UpdateSourcePanels, for slider events raised while the window is still
        // being built.
        if (RootNoteText is null || AttackText is null || ReleaseText is null || BrightnessText is null || DecayText is null || PitchText is null || VariationText is null)
            return;
        RootNoteText.Text = $"MIDI {RootNoteSlider.Value:0}";
        AttackText.Text = $"{AttackSlider.Value:0.00} s";
        ReleaseText.Text = $"{ReleaseSlider.Value:0.00} s";
        BrightnessText.Text = $"{BrightnessSlider.Value:0}%";
        DecayText.Text = $"{DecaySlider.Value:0}%";
        // The "+0;-0;0" format shows a sign: 3 shows as "+3", -2 as "-2" and 0 as "0".
        PitchText.Text = $"{PitchSlider.Value:+0;-0;0} semitones";
        VariationText.Text = $"{VariationSlider.Value:0.0} semitones";
    }

    private void SavePreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A blank or whitespace-only name is rejected before the voice is validated.
        if (string.IsNullOrWhiteSpace(PresetNameTextBox.Text))
        {
            _ = System.Windows.MessageBox.Show(this, "Give the custom preset a name first.", "Name required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        try
        {
            // Called only to validate. The result is discarded and the voice is read again through
            // Voice.
            _ = CreateVoice();
            SavePresetName = PresetNameTextBox.Text.Trim();
            DialogResult = true;
        }
        catch (Exception exception) { _ = System.Windows.MessageBox.Show(this, exception.Message, "Check sound settings", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    /// <summary>
    /// The Delete button is reachable only for presets that are not built in, because the
    /// constructor collapses it otherwise.
    /// </summary>
    private void DeletePreset_Click(object sender, System.Windows.RoutedEventArgs e) { DeletePreset = true; DialogResult = true; }

    private void ImportPreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "TreeSong sound preset|*.treesong-sound.json|JSON files|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The import uses this window's strategy name. LoadVoice turns off previews while the
            // controls are refilled.
            var preset = presetStore.ImportPreset(dialog.FileName, strategyName);
            LoadVoice(preset.Voice);
            PresetNameTextBox.Text = preset.Name;
        }
        catch (Exception exception) { _ = System.Windows.MessageBox.Show(this, exception.Message, "Could not import preset", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    private void ExportPreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The default file name comes from the trimmed preset name, so an empty name gives
        // ".treesong-sound.json".
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "TreeSong sound preset|*.treesong-sound.json", FileName = PresetNameTextBox.Text.Trim() + ".treesong-sound.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Exported with false as the last argument. CreateVoice runs before the export, so
            // invalid settings throw before anything is written.
            presetStore.ExportPreset(dialog.FileName, new SoundPreset(strategyName, PresetNameTextBox.Text.Trim(), CreateVoice(), false));
        }
        catch (Exception exception) { _ = System.Windows.MessageBox.Show(this, exception.Message, "Could not export preset", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    private void Apply_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only validates the settings. The voice itself is read back through Voice.
        try { _ = CreateVoice(); DialogResult = true; }
        catch (Exception exception) { _ = System.Windows.MessageBox.Show(this, exception.Message, "Check sound settings", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // The timer is stopped before the player is disposed so no tick can play a preview
        // afterwards.
        previewDebounceTimer.Stop();
        previewPlayer.Dispose();
    }
}
