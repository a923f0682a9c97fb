using System;
using System.Collections.Generic;

namespace TreeSong.Core;

/// <summary>
/// Samples luminance around the centre at a fixed fraction of the distance to the
/// wood region boundary. Values are returned in increasing angle order starting
/// at east.
/// </summary>
public sealed class CircularProfileSampler
{
    public IReadOnlyList<double> Sample(ImageFrame image, WoodRegion region, PixelPoint centre, double fractionToBoundary, int sampleCount)
    {
        // The fraction must lie in (0, 1]; zero would collapse every sample onto the centre.
        if (fractionToBoundary <= 0 || fractionToBoundary > 1) throw new ArgumentOutOfRangeException(nameof(fractionToBoundary));
        // At least three samples are needed to form a circle rather than a line.
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleCount, 3);
        var values = new double[sampleCount];
        for (var i = 0; i < values.Length; i++)
        {
            // Angles advance in equal steps from zero, so eight samples land every 45 degrees.
            var radians = i * Math.PI * 2.0 / values.Length;
            var radius = region.DistanceToBoundary(centre, radians) * fractionToBoundary;
            values[i] = image.GetLuminance(centre.X + Math.Cos(radians) * radius, centre.Y + Math.Sin(radians) * radius);
        }

        return values;
    }
}
