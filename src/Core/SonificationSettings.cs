/*
 * Immutable timing and pitch settings, where only tempo has no default.
 */
namespace TreeSong.Core;

public sealed record SonificationSettings(
    double TempoBpm,
    int RootMidiNote = 57,
    double PulseLengthSeconds = .22,
    double TextureAccentLengthSeconds = .18,
    double TimeLoopStepLengthSeconds = .25,
    double SpectrogramBandLengthSeconds = .4)
{
    /// <summary>
    /// Shared instance with a tempo of 92 and every listed default.
    /// </summary>
    public static readonly SonificationSettings Default = new(92);
}
