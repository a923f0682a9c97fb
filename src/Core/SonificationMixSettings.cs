/*
 * Holds one immutable snapshot of the sonification mix: tempo, an on/off switch and level for each
 * sound layer, event lengths in seconds and loop flags. It also provides a preset and a helper
 * that turns a level into a gain fraction.
 */
namespace TreeSong.Core;

/// <summary>
/// Seven layers each pair an Enabled flag with a Level. Levels are stored unclamped, so
/// out-of-range values survive here until ToGain.
/// </summary>
public sealed record SonificationMixSettings(
    double TempoBpm,
    bool MelodyEnabled,
    double MelodyLevel,
    bool PulseEnabled,
    double PulseLevel,
    bool DroneEnabled,
    double DroneLevel,
    bool CircularTextureEnabled,
    double CircularTextureLevel,
    bool CompassGrowthEnabled,
    double CompassGrowthLevel,
    bool CircularTimeLoopEnabled,
    double CircularTimeLoopLevel,
    bool RingSpectrogramEnabled,
    double RingSpectrogramLevel,
    double PulseLengthSeconds = 0.22,
    double TextureAccentLengthSeconds = 0.18,
    double TimeLoopStepLengthSeconds = 0.25,
    double SpectrogramBandLengthSeconds = 0.4,
    bool CircularTextureLoopEnabled = false,
    bool CircularTimeLoopRepeatEnabled = false,
    bool RingSpectrogramLoopEnabled = true)
{
    /// <summary>
    /// One shared instance with melody, pulse and drone on and the other four layers off.
    /// </summary>
    public static SonificationMixSettings Default { get; } = new(
        TempoBpm: 92,
        MelodyEnabled: true,
        MelodyLevel: 85,
        PulseEnabled: true,
        PulseLevel: 45,
        DroneEnabled: true,
        DroneLevel: 40,
        CircularTextureEnabled: false,
        CircularTextureLevel: 30,
        CompassGrowthEnabled: false,
        CompassGrowthLevel: 30,
        CircularTimeLoopEnabled: false,
        CircularTimeLoopLevel: 25,
        RingSpectrogramEnabled: false,
        RingSpectrogramLevel: 25,
        PulseLengthSeconds: 0.22,
        TextureAccentLengthSeconds: 0.18,
        TimeLoopStepLengthSeconds: 0.25,
        SpectrogramBandLengthSeconds: 0.40,
        CircularTextureLoopEnabled: false,
        CircularTimeLoopRepeatEnabled: false,
        RingSpectrogramLoopEnabled: true);

    /// <summary>
    /// Clamps to 0..100, then scales, so 85 gives 0.85, 140 gives 1.0 and -5 gives 0.0.
    /// </summary>
    public static double ToGain(double level) => Math.Clamp(level, 0, 100) / 100.0;
}
