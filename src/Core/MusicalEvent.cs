namespace TreeSong.Core;

/// <summary>
/// One note: it sounds from StartSeconds for DurationSeconds at FrequencyHz.
/// </summary>
public sealed record MusicalEvent(
    double StartSeconds,
    double DurationSeconds,
    double FrequencyHz,
    double Amplitude,
    SynthTone Tone);
