/*
 * Splits a sample's path into consecutive intervals bounded by ring boundary distances, starting
 * at zero and ending at the path's length, dropping any interval shorter than two pixels.
 */
namespace TreeSong.Core;

public static class GrowthIntervals
{
    private const double MinimumIntervalPixels = 2d;

    public static IReadOnlyList<GrowthInterval> Get(RingAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        var intervals = new List<GrowthInterval>();
        var previousDistance = 0d;

        foreach (var boundary in analysis.Boundaries)
        {
            if (boundary.DistancePixels - previousDistance >= MinimumIntervalPixels)
            {
                intervals.Add(new GrowthInterval(previousDistance, boundary.DistancePixels));
            }

            // Advances even when a short gap was dropped, so boundaries at 10 and 11 yield an
            // interval starting at 11, not 10.
            previousDistance = boundary.DistancePixels;
        }

        var pathLength = analysis.Sample.Path.LengthPixels;

        // The tail after the last boundary obeys the same minimum.
        if (pathLength - previousDistance >= MinimumIntervalPixels)
        {
            intervals.Add(new GrowthInterval(previousDistance, pathLength));
        }

        return intervals;
    }
}
