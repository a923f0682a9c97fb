namespace TreeSong.Core;

/// <summary>
/// One texture accent on a ring: its start, its radius as a fraction of the way to the wood
/// boundary, its angle and its gain.
/// </summary>
public sealed record CircularTextureAccent(
    int RingIndex,
    double StartSeconds,
    double FractionToBoundary,
    double AngleRadians,
    double Gain);
