/*
 * Immutable record of one voice's start, duration, frequency and gain.
 */
namespace TreeSong.Core;

public sealed record CompassGrowthVoiceEvent(
    int VoiceIndex,
    double StartSeconds,
    double DurationSeconds,
    double FrequencyHz,
    double Gain);
