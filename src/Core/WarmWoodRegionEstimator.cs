namespace TreeSong.Core;

/// <summary>
/// Marks the pixels of warm wood colour and fits an ellipse to that mask: its centre at the
/// mask's centroid and its radii at twice the mask's standard deviation along each axis, which is
/// the radius of a filled ellipse. With too few warm pixels the ellipse inscribed in the image is
/// returned.
/// </summary>
public sealed class WarmWoodRegionEstimator : IWoodRegionEstimator
{
    private const int MinimumWarmPixels = 64;

    public WoodRegion Estimate(ImageFrame image)
    {
        ArgumentNullException.ThrowIfNull(image);

        long count = 0;
        double sumX = 0, sumY = 0, sumXX = 0, sumYY = 0;
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                if (!IsWarmWood(image.GetRgb(x, y)))
                    continue;

                count++;
                sumX += x;
                sumY += y;
                sumXX += (double)x * x;
                sumYY += (double)y * y;
            }
        }

        if (count < MinimumWarmPixels)
            return new WoodRegion(new PixelPoint(image.Width / 2.0, image.Height / 2.0), image.Width / 2.0, image.Height / 2.0);

        // Pixel centres sit half a pixel in from their corners.
        var centreX = sumX / count + 0.5;
        var centreY = sumY / count + 0.5;
        var deviationX = Math.Sqrt(Math.Max(0, sumXX / count - Math.Pow(sumX / count, 2)));
        var deviationY = Math.Sqrt(Math.Max(0, sumYY / count - Math.Pow(sumY / count, 2)));
        // The radii are capped by the nearer image edge so the ellipse stays inside the image.
        var radiusX = Math.Clamp(2 * deviationX, 1, Math.Max(1, Math.Min(centreX, image.Width - centreX)));
        var radiusY = Math.Clamp(2 * deviationY, 1, Math.Max(1, Math.Min(centreY, image.Height - centreY)));
        return new WoodRegion(new PixelPoint(centreX, centreY), radiusX, radiusY);
    }

    /// <summary>
    /// Red clearly above blue, and neither a near-black nor a near-white background.
    /// </summary>
    private static bool IsWarmWood((byte Red, byte Green, byte Blue) pixel) =>
        pixel.Red - pixel.Blue >= 30
        && Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue)) > 50
        && Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue)) < 220;
}
