/*
 * Turns a radial luminance profile into ring boundaries. A wide moving average estimates the slow
 * trend, which is subtracted and then lightly smoothed, and the step-to-step differences give a
 * robust noise level. Each flat-bottomed local minimum away from the ends is scored by how far it
 * sits below the brightest values in a context window on each side. Dips above the noise level are
 * then kept greedily by contrast while a minimum spacing is enforced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TreeSong.Core;

/// <summary>
/// Removes the radially smooth trend with a moving average, then scans outward
/// for local darkening followed by return. A global MAD threshold rejects ordinary
/// texture, and a minimum spacing keeps only the strongest of nearby candidates.
/// Ring boundaries are returned ordered by distance from the pith.
/// </summary>
public sealed class ContrastPeakRingBoundaryDetector : IRingBoundaryDetector
{
    public RingAnalysis Detect(RadialSample sample)
    {
        // The trend window scales with profile length but is clamped: 120 samples give 10, raised
        // to 12, and 2000 samples give 166, cut to 80.
        var backgroundRadius = Math.Clamp(sample.LuminanceValues.Count / 12, 12, 80);
        var background = Smooth(sample.LuminanceValues, backgroundRadius);
        var smoothedLuminance = Smooth(sample.LuminanceValues.Select((value, index) => value - background[index]).ToArray(), 2);
        // Smooth keeps the length, so this check is on the raw sample count.
        if (smoothedLuminance.Count < 12)
            return new RingAnalysis(sample, smoothedLuminance, Array.Empty<RingBoundary>());

        var difference = new double[smoothedLuminance.Count - 1];
        for (var i = 0; i < difference.Length; i++) difference[i] = smoothedLuminance[i + 1] - smoothedLuminance[i];
        var magnitudes = difference.Select(Math.Abs).ToArray();
        var median = Median(magnitudes);
        // The median absolute deviation measures spread without being dominated by the few large
        // steps at real rings.
        var mad = Median(magnitudes.Select(value => Math.Abs(value - median)).ToArray());
        // Clamping median plus MAD to 0.006–0.015 keeps very flat or very noisy profiles usable;
        // spacing is 4 samples up to 400 samples, then 1% of the length.
        var noiseThreshold = Math.Clamp(median + mad, 0.006, 0.015); var minimumSpacing = Math.Max(4, smoothedLuminance.Count / 100);
        var localContextSamples = Math.Clamp(smoothedLuminance.Count / 40, 8, 18);
        var candidates = new List<RingBoundary>();
        // Skipping localContextSamples at each end lets both context windows fit fully.
        for (var index = localContextSamples; index < smoothedLuminance.Count - localContextSamples; index++)
        {
            // Only points no higher than both neighbours, within the plateau tolerance, can be dips.
            if (smoothedLuminance[index] - smoothedLuminance[index - 1] > 0.000001 || smoothedLuminance[index] - smoothedLuminance[index + 1] > 0.000001) continue;
            // Every point of a flat bottom passes the neighbour test, so only the plateau's middle
            // is scored, giving one candidate per dip.
            var centre = FindLocalMinimumCentre(smoothedLuminance, index); if (centre != index) continue;
            var before = smoothedLuminance.Skip(index - localContextSamples).Take(localContextSamples).Max();
            var after = smoothedLuminance.Skip(index + 1).Take(localContextSamples).Max();
            // Taking the smaller rise means a dip needs brighter wood on both sides, not just a
            // one-sided edge.
            var contrast = Math.Min(before - smoothedLuminance[index], after - smoothedLuminance[index]);
            if (contrast >= noiseThreshold) candidates.Add(new RingBoundary(index, contrast));
        }

        var boundaries = new List<RingBoundary>();
        // Strongest candidates claim their position first, and any later one closer than
        // minimumSpacing to a kept boundary is dropped.
        foreach (var candidate in candidates.OrderByDescending(candidate => candidate.Contrast))
            if (boundaries.All(existing => Math.Abs(existing.DistancePixels - candidate.DistancePixels) >= minimumSpacing)) boundaries.Add(candidate);

        return new RingAnalysis(sample, smoothedLuminance, boundaries.OrderBy(boundary => boundary.DistancePixels).ToArray());
    }

    /// <summary>
    /// The plateau extends while neighbours are within 0.000001 of the value at index; for a
    /// plateau spanning 10 to 13 the integer midpoint is 11.
    /// </summary>
    private static int FindLocalMinimumCentre(IReadOnlyList<double> values, int index)
    {
        var start = index;
        while (start > 0 && Math.Abs(values[start - 1] - values[index]) < 0.000001) start--;
        var end = index;
        while (end < values.Count - 1 && Math.Abs(values[end + 1] - values[index]) < 0.000001) end++;
        return (start + end) / 2;
    }

    /// <summary>
    /// Centred moving average whose window is truncated at the ends and divided by the actual
    /// count, so edge values are not pulled towards zero.
    /// </summary>
    private static IReadOnlyList<double> Smooth(IReadOnlyList<double> values, int radius)
    {
        var result = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            var start = Math.Max(0, i - radius);
            var end = Math.Min(values.Count - 1, i + radius);
            var sum = 0.0;
            for (var j = start; j <= end; j++) sum += values[j];
            result[i] = sum / (end - start + 1);
        }

        return result;
    }

    /// <summary>
    /// Inputs here have at least 11 entries, guaranteed by the length check in Detect.
    /// </summary>
    private static double Median(double[] values)
    {
        var ordered = values.OrderBy(value => value).ToArray();
        var middle = ordered.Length / 2;
        return ordered.Length % 2 == 0 ? (ordered[middle - 1] + ordered[middle]) / 2.0 : ordered[middle];
    }
}
