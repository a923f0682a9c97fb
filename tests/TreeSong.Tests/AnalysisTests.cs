/*
 * Checks the ring analysis stages one at a time: boundary detection, growth intervals, ellipse
 * distances, radial and circular sampling, and the image reader. Each test builds its input
 * directly, from a drawn image or a hand-made profile. It then pins the counts, spacings and edge
 * cases that stage must keep, such as one-pixel floors, short profiles and out-of-range arguments.
 */
using TreeSong.Core;

namespace TreeSong.Tests;

public class AnalysisTests
{
    [Fact]
    public void DrawnRingsAreFoundNearTheirRadiiAndSplitIntoGrowthIntervals()
    {
        var source = TestImages.RingSource();

        var distances = source.PrimaryAnalysis.Boundaries.Select(boundary => boundary.DistancePixels).ToArray();
        Assert.Equal(150, source.PrimaryAnalysis.Sample.Path.LengthPixels, 3);
        // Seven boundaries are expected, each within two pixels of its drawn radius; on failure
        // the message lists the distances found.
        Assert.True(7 == distances.Length, string.Join(",", distances));
        foreach (var (found, drawn) in distances.Zip(TestImages.RingRadii))
            Assert.InRange(found, drawn - 2, drawn + 2);

        var intervals = GrowthIntervals.Get(source.PrimaryAnalysis);
        // Seven boundaries split the 150-pixel path into eight intervals, from the pith at 0 to
        // the path's end.
        Assert.Equal(8, intervals.Count);
        Assert.Equal(0, intervals[0].StartDistancePixels);
        Assert.Equal(distances[0], intervals[0].EndDistancePixels);
        Assert.Equal(distances[^1], intervals[^1].StartDistancePixels);
        Assert.Equal(150, intervals[^1].EndDistancePixels, 3);
    }

    [Fact]
    public void FewerThanTwelveSamplesGiveNoBoundaries()
    {
        // Eleven values, one short of twelve, so detection still returns the smoothed profile but
        // finds no boundaries.
        var sample = new RadialSample(new RadialPath(new PixelPoint(0, 0), 0, 10), new double[] { 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1 });

        var analysis = new ContrastPeakRingBoundaryDetector().Detect(sample);

        Assert.Empty(analysis.Boundaries);
        Assert.Equal(11, analysis.SmoothedLuminance.Count);
    }

    [Fact]
    public void NearbyCandidatesKeepOnlyTheStrongest()
    {
        // Two dips seven samples apart are closer than the ten-sample minimum spacing of a
        // 1000-sample profile.
        var values = Enumerable.Repeat(0.8, 1000).ToArray();
        values[500] = 0.2;
        values[507] = 0.5;
        var sample = new RadialSample(new RadialPath(new PixelPoint(0, 0), 0, 999), values);

        // The deeper dip at 500 wins; with 1000 samples over 999 pixels, sample 500 lies at 500 ×
        // 999 / 999 = 500 pixels.
        var boundary = Assert.Single(new ContrastPeakRingBoundaryDetector().Detect(sample).Boundaries);

        Assert.Equal(500, boundary.DistancePixels);
    }

    [Fact]
    public void DistanceToBoundaryHasAOnePixelFloor()
    {
        var region = new WoodRegion(new PixelPoint(50, 50), 20, 10);

        // From the centre, angle 0 meets the 20-pixel x radius and a quarter turn meets the
        // 10-pixel y radius.
        Assert.Equal(20, region.DistanceToBoundary(region.Centre, 0), 6);
        Assert.Equal(10, region.DistanceToBoundary(region.Centre, Math.PI / 2), 6);
        // From outside, looking away from the ellipse, the ray misses it.
        Assert.Equal(1, region.DistanceToBoundary(new PixelPoint(100, 50), 0));
        // On the edge looking outward, the exit point is the origin itself.
        Assert.Equal(1, region.DistanceToBoundary(new PixelPoint(70, 50), 0));
    }

    [Fact]
    public void RadialSamplesStopAtTheBoundaryOrTheGivenLength()
    {
        var image = TestImages.DrawRings(100, 100, 50, 50, 40, 40);
        var region = new WoodRegion(new PixelPoint(50, 50), 40, 40);
        var sampler = new RadialProfileSampler();

        // From the centre of a 40-pixel circle, the path ends at the boundary with one sample per
        // pixel plus the start: 41.
        Assert.Equal(41, sampler.Sample(image, region, region.Centre, 90).LuminanceValues.Count);
        // Within the 40-pixel radius, the given 10.7-pixel length sets the end instead, giving 11
        // samples.
        Assert.Equal(11, sampler.SampleAngularBand(image, region, region.Centre, 0, 10.7).LuminanceValues.Count);
        // The pith outside the region still gives the one-pixel floor: two samples.
        Assert.Equal(2, sampler.Sample(image, region, new PixelPoint(99, 50), 0).LuminanceValues.Count);
        Assert.Throws<ArgumentOutOfRangeException>(() => sampler.SampleAngularBand(image, region, region.Centre, 0, rayCount: 0));
    }

    [Fact]
    public void GrowthIntervalsDropSpansUnderTwoPixels()
    {
        var sample = new RadialSample(new RadialPath(new PixelPoint(0, 0), 0, 50), new double[51]);
        var analysis = new RingAnalysis(sample, new double[51], new[] { new RingBoundary(10, 1), new RingBoundary(11, 1), new RingBoundary(30, 1), new RingBoundary(49, 1) });

        var intervals = GrowthIntervals.Get(analysis);

        // The 10-to-11 span is one pixel wide and dropped, and so is the one-pixel tail from the
        // last boundary at 49 to the path end at 50.
        Assert.Equal(new[] { (0d, 10d), (11d, 30d), (30d, 49d) }, intervals.Select(interval => (interval.StartDistancePixels, interval.EndDistancePixels)));
        // With no boundaries, the whole 50-pixel path becomes a single interval.
        Assert.Equal(50, Assert.Single(GrowthIntervals.Get(analysis with { Boundaries = [] })).WidthPixels);
    }

    [Fact]
    public void ImageFrameReadsLuminanceBilinearlyAndClampsAtEdges()
    {
        // Two pixels: black then white.
        var image = new ImageFrame(2, 1, new byte[] { 0, 0, 0, 255, 255, 255, 255, 255 });

        // At x = 0.25, a quarter of the way from the black pixel to the white one, luminance
        // interpolates to 0.25.
        Assert.Equal(0.25, image.GetLuminance(0.25, 0), 6);
        // Coordinates past the edges clamp to the nearest pixel, here the white one.
        Assert.Equal(1, image.GetLuminance(5, 3), 6);
        Assert.Equal((255, 255, 255), ((int, int, int))image.GetRgb(9, -4));
        // Eight bytes hold two pixels at four bytes each, but a 2×2 frame needs sixteen, so
        // construction throws.
        Assert.Throws<ArgumentException>(() => new ImageFrame(2, 2, new byte[8]));
    }

    [Fact]
    public void CircularSamplerRejectsOutOfRangeFractions()
    {
        var image = TestImages.DrawRings(40, 40, 20, 20, 15, 15);
        var region = new WoodRegion(new PixelPoint(20, 20), 15, 15);
        var sampler = new CircularProfileSampler();

        Assert.Equal(8, sampler.Sample(image, region, region.Centre, 0.5, 8).Count);
        // Fractions of 0 and 1.5 and a count of 2 are rejected, while eight points at half the way
        // to the boundary are accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => sampler.Sample(image, region, region.Centre, 0, 8));
        Assert.Throws<ArgumentOutOfRangeException>(() => sampler.Sample(image, region, region.Centre, 1.5, 8));
        Assert.Throws<ArgumentOutOfRangeException>(() => sampler.Sample(image, region, region.Centre, 0.5, 2));
    }
}
