/*
 * Runs the region estimator on drawn wood ellipses and on plain pictures. It should find an
 * ellipse's centre within 2 px and its radii within 3 px. For flat grey or white pictures it
 * should give the ellipse inscribed in the image. It should keep the region inside the picture
 * when the drawn ellipse is cut off by an edge.
 */
using TreeSong.Core;

namespace TreeSong.Tests;

public class WarmWoodRegionEstimatorTests
{
    [Fact]
    public void AWarmEllipseIsFoundAtItsCentreAndRadii()
    {
        // A 400 × 300 picture with an ellipse centred at (230, 140), radii 120 and 80, and rings
        // at 30, 55 and 70.
        var image = TestImages.DrawRings(400, 300, 230, 140, 120, 80, 30, 55, 70);

        var region = new WarmWoodRegionEstimator().Estimate(image);

        Assert.Equal(230, region.Centre.X, 2.0);
        Assert.Equal(140, region.Centre.Y, 2.0);
        Assert.Equal(120, region.RadiusX, 3.0);
        Assert.Equal(80, region.RadiusY, 3.0);
    }

    [Fact]
    public void GreyAndWhitePicturesGiveTheInscribedEllipse()
    {
        foreach (var shade in new byte[] { 128, 250 })
        {
            var pixels = Enumerable.Repeat(shade, 200 * 100 * 4).ToArray();

            var region = new WarmWoodRegionEstimator().Estimate(new ImageFrame(200, 100, pixels));

            // The inscribed ellipse is centred in the 200 × 100 picture, with radii of half its
            // width and half its height.
            Assert.Equal(new WoodRegion(new PixelPoint(100, 50), 100, 50), region);
        }
    }

    [Fact]
    public void AnEllipseCutByTheImageEdgeStaysInside()
    {
        // The centre at x = 40 with radius 60 puts 20 px of the ellipse past the left edge.
        var image = TestImages.DrawRings(200, 200, 40, 100, 60, 60);

        var region = new WarmWoodRegionEstimator().Estimate(image);

        Assert.True(region.Centre.X - region.RadiusX >= 0);
        Assert.True(region.Centre.Y + region.RadiusY <= 200);
    }
}
