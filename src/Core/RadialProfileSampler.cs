/*
 * Builds a RadialSample of luminance along a ray from the pith, reading one value per whole pixel
 * step from step 0 to the floor of the length, so a length of 5.7 gives 6 values. The length is
 * the caller's maximum or, when none is given, the distance to the wood region boundary, and never
 * drops below one pixel. The band variant reads several rays at evenly spaced angle offsets at
 * each step and stores their average, reducing noise from local texture.
 */
using System;
using System.Linq;

namespace TreeSong.Core;

/// <summary>
/// Samples straight-line luminance from a pith outward, one sample per pixel step,
/// up to the wood region boundary or a given maximum length. The band variant
/// averages several rays spread evenly across an angular width.
/// </summary>
public sealed class RadialProfileSampler
{
    public RadialSample Sample(
        ImageFrame image,
        WoodRegion region,
        PixelPoint pith,
        double angleDegrees,
        double? maximumLengthPixels = null)
    {
        var radians = angleDegrees * Math.PI / 180.0;
        const double minimumUsableSampledLengthPixels = 1.0;
        // The one-pixel floor guarantees at least two values, at steps 0 and 1.
        var sampleLength = Math.Max(minimumUsableSampledLengthPixels, maximumLengthPixels ?? region.DistanceToBoundary(pith, radians));
        var path = new RadialPath(pith, angleDegrees, sampleLength);
        var values = new double[(int)Math.Floor(sampleLength) + 1];
        var cosine = Math.Cos(radians); var sine = Math.Sin(radians);
        for (var step = 0; step < values.Length; step++)
            values[step] = image.GetLuminance(pith.X + cosine * step, pith.Y + sine * step);
        return new RadialSample(path, values);
    }

    public RadialSample SampleAngularBand(
        ImageFrame image,
        WoodRegion region,
        PixelPoint pith,
        double angleDegrees,
        double? maximumLengthPixels = null,
        double halfWidthDegrees = 4.0,
        int rayCount = 5)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(halfWidthDegrees);
        ArgumentOutOfRangeException.ThrowIfLessThan(rayCount, 1);
        var offsets = new double[rayCount];
        for (var i = 0; i < rayCount; i++)
            offsets[i] = rayCount == 1 ? 0.0 : -halfWidthDegrees + 2.0 * halfWidthDegrees * i / (rayCount - 1);
        var minimumUsableSampledLengthPixels = 1.0;
        // Without a maximum, the shortest boundary distance over all rays is used so no ray steps
        // past the region.
        var length = Math.Max(minimumUsableSampledLengthPixels, maximumLengthPixels ?? offsets.Min(offset => region.DistanceToBoundary(pith, (angleDegrees + offset) * Math.PI / 180.0)));
        // The path records only the centre angle, although the values average every offset.
        var path = new RadialPath(pith, angleDegrees, length);
        var values = new double[(int)Math.Floor(length) + 1];
        for (var step = 0; step < values.Length; step++)
        {
            var total = 0.0;
            foreach (var offset in offsets)
            {
                var radians = (angleDegrees + offset) * Math.PI / 180.0;
                total += image.GetLuminance(pith.X + Math.Cos(radians) * step, pith.Y + Math.Sin(radians) * step);
            }
            values[step] = total / offsets.Length;
        }
        return new RadialSample(path, values);
    }
}
