namespace TreeSong.Core;

/// <summary>
/// Mono samples, one per frame, at SampleRate frames a second.
/// </summary>
public sealed record AudioBuffer(int SampleRate, float[] Samples);
