using TreeSong.Core;

namespace TreeSong.Tests;

/// <summary>
/// Draws test pictures: a warm wood-coloured ellipse with dark rings on a dark background.
/// </summary>
internal static class TestImages
{
    public static ImageFrame DrawRings(
        int width, int height, double centreX, double centreY, double radiusX, double radiusY, params double[] ringRadii)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Distance in the ellipse's own scale, so a ring at radius r follows the outline.
                var dx = (x - centreX) / radiusX;
                var dy = (y - centreY) / radiusY;
                var r = Math.Sqrt(dx * dx + dy * dy) * radiusX;
                (byte red, byte green, byte blue) colour = r > radiusX ? ((byte)25, (byte)25, (byte)25)
                    : ringRadii.Any(ring => Math.Abs(r - ring) < 1.5) ? ((byte)110, (byte)70, (byte)40)
                    : ((byte)205, (byte)150, (byte)95);
                var offset = (y * width + x) * 4;
                pixels[offset] = colour.blue;
                pixels[offset + 1] = colour.green;
                pixels[offset + 2] = colour.red;
                pixels[offset + 3] = 255;
            }
        }

        return new ImageFrame(width, height, pixels);
    }

    public static readonly double[] RingRadii = [20, 40, 62, 80, 100, 118, 135];

    /// <summary>
    /// A 320 × 320 disc of radius 150 with rings at uneven radii, and its analysis along angle 0.
    /// </summary>
    public static SonificationSource RingSource()
    {
        var image = DrawRings(320, 320, 160, 160, 150, 150, RingRadii);
        var region = new WoodRegion(new PixelPoint(160, 160), 150, 150);
        var sample = new RadialProfileSampler().SampleAngularBand(image, region, region.Centre, 0);
        return new SonificationSource(image, region, region.Centre, new ContrastPeakRingBoundaryDetector().Detect(sample));
    }
}
