/*
 * Immutable span between two pixel distances.
 */
namespace TreeSong.Core;

public sealed record GrowthInterval(
    double StartDistancePixels,
    double EndDistancePixels)
{
    /// <summary>
    /// Negative if end precedes start.
    /// </summary>
    public double WidthPixels => EndDistancePixels - StartDistancePixels;
}
