/*
 * Runs the seven sonification mappers on a drawn ring picture and on hand-built ring analyses. The
 * tests check event counts, time and frequency ranges, gains and durations, and how tempo scales
 * the events. Further tests cover the conversion from mix level to gain and the ranges of the mix
 * randomizer. `Source` wraps a bare `RingAnalysis` in a 1 × 1 image, so the mapper tests that use
 * it depend only on the analysis they pass in.
 */
using TreeSong.Core;

namespace TreeSong.Tests;

public class SoundMappingTests
{
    /// <summary>
    /// The names of these mappers must differ, because `ToDictionary` throws on a duplicate key.
    /// </summary>
    private static readonly ISonificationMapper[] Mappers =
    [
        new GrowthMelodyMapper(), new GrowthPulseMapper(), new GrowthDroneMapper(), new CircularTextureMapper(),
        new CompassGrowthMapper(), new CircularTimeLoopMapper(), new RingSpectrogramMapper()
    ];

    [Fact]
    public void TheSevenMappersTurnTheAnalysisIntoLayers()
    {
        var source = TestImages.RingSource();
        var settings = SonificationSettings.Default;

        var layers = Mappers.ToDictionary(mapper => mapper.Name, mapper => mapper.CreateLayer(source, settings));

        // Every strategy finds its own presets under its name.
        Assert.All(layers.Keys, name => Assert.Equal(3, BuiltInSoundPresets.GetFor(name).Count));
        // Melody and pulse give one event per growth interval, and compass growth gives eight.
        var intervals = GrowthIntervals.Get(source.PrimaryAnalysis);
        Assert.Equal(intervals.Count, layers["Growth melody"].Events.Count);
        Assert.Equal(intervals.Count, layers["Growth pulse"].Events.Count);
        Assert.Equal(2, layers["Growth drone"].Events.Count);
        Assert.Equal(8 * intervals.Count, layers["Compass growth"].Events.Count);
        // The time loop gives 16 events per drawn ring, so 16 × 7 = 112 for the seven radii in
        // `RingRadii`.
        Assert.Equal(16 * TestImages.RingRadii.Length, layers["Circular time loop"].Events.Count);
        Assert.Equal(RingSpectrogramMapper.TimeSteps * RingSpectrogramMapper.PitchBands, layers["Ring spectrogram"].Events.Count);
        Assert.All(layers.Values.SelectMany(layer => layer.Events), soundEvent =>
        {
            Assert.True(soundEvent.StartSeconds >= 0 && soundEvent.DurationSeconds > 0);
            // Every event from every mapper must start at 0 s or later, last longer than 0 s, and
            // sound between 20 and 2000 Hz.
            Assert.InRange(soundEvent.FrequencyHz, 20, 2000);
        });

        // Halving the tempo must double each event's start time and its duration, with no other
        // change.
        var slow = SonificationTempo.Apply(layers["Growth melody"], settings with { TempoBpm = settings.TempoBpm / 2 });
        Assert.Equal(
            layers["Growth melody"].Events.Select(soundEvent => (soundEvent.StartSeconds * 2, soundEvent.DurationSeconds * 2)),
            slow.Events.Select(soundEvent => (soundEvent.StartSeconds, soundEvent.DurationSeconds)));
    }

    [Fact]
    public void WiderGrowthGivesLongerMelodyNotesAndEqualWidthsTakeTheMidpoint()
    {
        // A path of length 40 with 41 zero samples, so the profile itself carries no contrast.
        var sample = new RadialSample(new RadialPath(new PixelPoint(0, 0), 0, 40), new double[41]);
        var even = Source(new RingAnalysis(sample, new double[41], [new RingBoundary(10, 1), new RingBoundary(20, 1), new RingBoundary(30, 1)]));
        // The widths run from the path start to the first boundary, between boundaries, and from
        // the last boundary to the length of 40, so boundaries at 5 and 30 give 5, 25 and 10.
        var uneven = Source(new RingAnalysis(sample, new double[41], [new RingBoundary(5, 1), new RingBoundary(30, 1)]));

        // Equal widths all normalise to 0.5: pulse gain 0.2 + 0.5 × 0.22.
        Assert.All(new GrowthPulseMapper().CreateLayer(even, SonificationSettings.Default).Events, soundEvent => Assert.Equal(0.31, soundEvent.Amplitude, 9));
        // Widths 5, 25 and 10: the widest note is longest, and the narrowest shortest.
        var durations = new GrowthMelodyMapper().CreateLayer(uneven, SonificationSettings.Default).Events.Select(soundEvent => soundEvent.DurationSeconds).ToArray();
        // Only the first two notes are checked: 0.22 s for the width of 5 and 0.90 s for the width
        // of 25.
        Assert.Equal([0.22, 0.90], [durations[0], durations[1]]);
        // The pulse length is clamped to 0.08–0.35 s.
        var pulse = new GrowthPulseMapper().CreateLayer(uneven, SonificationSettings.Default with { PulseLengthSeconds = 2 });
        // A requested pulse length of 2 s ends up at the 0.35 s upper limit.
        Assert.All(pulse.Events, soundEvent => Assert.Equal(0.35, soundEvent.DurationSeconds));
        // The drone lasts at least 3 s, and without widths it is silent.
        Assert.Equal(3, new GrowthDroneMapper().CreateLayer(uneven, SonificationSettings.Default).Events[0].DurationSeconds);
        // A path of length 1 with no boundaries leaves the drone no widths to play.
        var empty = Source(new RingAnalysis(sample with { Path = sample.Path with { LengthPixels = 1 } }, new double[41], []));
        Assert.Empty(new GrowthDroneMapper().CreateLayer(empty, SonificationSettings.Default).Events);
    }

    [Fact]
    public void CircularTextureAccentsFollowAngularVariationOnly()
    {
        var source = TestImages.RingSource();
        var mapper = new CircularTextureMapper();
        // Rings drawn as perfect circles carry no texture.
        Assert.Empty(mapper.GetAccents(source));

        // A black knot on the first ring, straight below the pith, gives that ring accents a quarter
        // turn from east.
        var pixels = (byte[])source.Image.BgraPixels.Clone();
        // Row `160 + ring` is below the pith because image y grows downward, so this spot is a
        // quarter turn from east.
        var ring = source.PrimaryAnalysis.Boundaries[0].DistancePixels;
        for (var y = -3; y <= 3; y++)
            for (var x = -3; x <= 3; x++)
                Array.Clear(pixels, ((int)(160 + ring) + y) * 320 * 4 + (160 + x) * 4, 3);
        // The pixels were cloned, so the shared source image stays unchanged.
        var knotted = source with { Image = new ImageFrame(320, 320, pixels) };

        var accents = mapper.GetAccents(knotted);
        Assert.NotEmpty(accents);
        Assert.All(accents, accent =>
        {
            Assert.Equal(0, accent.RingIndex);
            Assert.Equal(Math.PI / 2, accent.AngleRadians, 0.2);
            Assert.InRange(accent.Gain, 0.07, 0.18);
        });
        // The layer has exactly one event per accent.
        Assert.Equal(accents.Count, mapper.CreateLayer(knotted, SonificationSettings.Default).Events.Count);
    }

    [Fact]
    public void AFlatTimeLoopProfileTakesMidGain()
    {
        var events = new CircularTimeLoopMapper().CreateLayer(TestImages.RingSource(), SonificationSettings.Default).Events;

        // With perfectly circular rings, every time-loop event gets the same amplitude of 0.075.
        Assert.All(events, soundEvent => Assert.Equal(0.075, soundEvent.Amplitude, 9));
        Assert.Equal(0.9, events[16].StartSeconds, 9);
    }

    [Fact]
    public void MixLevelsBecomeGainsClampedToTheirScale()
    {
        // A level on the 0–100 scale becomes a gain on the 0–1 scale: 85 gives 0.85, and values
        // outside the scale clamp to 1 or 0.
        Assert.Equal(0.85, SonificationMixSettings.ToGain(85));
        Assert.Equal(1, SonificationMixSettings.ToGain(150));
        Assert.Equal(0, SonificationMixSettings.ToGain(-5));
    }

    [Fact]
    public void TheRandomizerStaysInsideItsRangesAndNeverGoesSilent()
    {
        // Each seed gives a repeatable `Random`, so a failure can be replayed with the same seed.
        for (var seed = 0; seed < 500; seed++)
        {
            var mix = SonificationMixRandomizer.Create(new Random(seed));

            Assert.InRange(mix.TempoBpm, 70, 120);
            // The tempo is always a multiple of 5 between 70 and 120.
            Assert.Equal(0, mix.TempoBpm % 5);
            Assert.InRange(mix.MelodyLevel, 70, 90);
            Assert.InRange(mix.PulseLevel, 35, 65);
            Assert.InRange(mix.DroneLevel, 25, 50);
            Assert.All(new[] { mix.CircularTextureLevel, mix.CompassGrowthLevel, mix.CircularTimeLoopLevel, mix.RingSpectrogramLevel },
                level => Assert.InRange(level, 15, 35));
            Assert.InRange(mix.PulseLengthSeconds, 0.08, 0.35);
            Assert.InRange(mix.TextureAccentLengthSeconds, 0.05, 0.40);
            Assert.InRange(mix.TimeLoopStepLengthSeconds, 0.05, 0.50);
            Assert.InRange(mix.SpectrogramBandLengthSeconds, 0.15, 0.80);
            var enabled = new[] { mix.MelodyEnabled, mix.PulseEnabled, mix.DroneEnabled, mix.CircularTextureEnabled, mix.CompassGrowthEnabled, mix.CircularTimeLoopEnabled, mix.RingSpectrogramEnabled };
            // At least one layer is enabled.
            Assert.Contains(true, enabled);
            // At most two of the last four layers (texture, compass, time loop, spectrogram) are
            // enabled at once.
            Assert.InRange(enabled.Skip(3).Count(layer => layer), 0, 2);
            // The loop flags come out the same for every seed: spectrogram looping on, texture
            // looping and time-loop repeat off.
            Assert.True(mix.RingSpectrogramLoopEnabled && !mix.CircularTextureLoopEnabled && !mix.CircularTimeLoopRepeatEnabled);
        }
    }

    /// <summary>
    /// A 1 × 1 black image with a region of radius 40 and the pith at the origin.
    /// </summary>
    private static SonificationSource Source(RingAnalysis analysis) =>
        new(new ImageFrame(1, 1, new byte[4]), new WoodRegion(new PixelPoint(0, 0), 40, 40), new PixelPoint(0, 0), analysis);
}
