/*
 * Turns up to twelve ring boundaries into short pulse accents. Each boundary's distance along the
 * primary sample path becomes a ratio that is passed to the circular sampler, which returns a
 * 48-point profile. The up to three profile points that deviate most from the profile mean become
 * accents. Each ring gets its own 0.72 s slot. CreateLayer renders the accents from GetAccents as
 * pulse events, one event per accent.
 */
using System.Linq;

namespace TreeSong.Core;

/// <summary>
/// Maps dense annual-ring texture into short detuned accents.
/// </summary>
public sealed class CircularTextureMapper : ISonificationMapper
{
    private readonly CircularProfileSampler sampler = new();

    public string Name => "Circular texture";

    public SoundLayer CreateLayer(SonificationSource source, SonificationSettings settings)
    {
        IReadOnlyList<CircularTextureAccent> accents = GetAccents(source);
        // Pitch cycles through five semitones starting two octaves below the root. For example,
        // root 60 with ring index 7 gives MIDI 38. Accent length is held between 0.05 and 0.4 s.
        MusicalEvent[] events = accents.Select(
                accent => new MusicalEvent(
                    accent.StartSeconds,
                    Math.Clamp(settings.TextureAccentLengthSeconds, 0.05, 0.4),
                    MidiToFrequency(settings.RootMidiNote - 24 + accent.RingIndex % 5),
                    accent.Gain,
                    SynthTone.Pulse))
            .ToArray();

        return new SoundLayer(Name, events);
    }

    public IReadOnlyList<CircularTextureAccent> GetAccents(SonificationSource source)
    {
        // Boundaries closer than 3 pixels are dropped before the cap of twelve is applied, so the
        // index counts only the boundaries that were kept.
        RingBoundary[] rings = source.PrimaryAnalysis.Boundaries
            .Where(boundary => boundary.DistancePixels >= 3)
            .Take(12)
            .ToArray();

        List<CircularTextureAccent> accents = new();
        double offset = 0;

        foreach ((RingBoundary boundary, int index) in rings.Select((boundary, index) => (boundary, index)))
        {
            double distanceRatio = boundary.DistancePixels / source.PrimaryAnalysis.Sample.Path.LengthPixels;
            IReadOnlyList<double> profile = sampler.Sample(
                source.Image,
                source.WoodRegion,
                source.Pith,
                distanceRatio,
                sampleCount: 48);
            double average = profile.Average();

            // Only the three strongest deviations are considered, and any of them under 0.045 is
            // discarded, so a ring can yield zero to three accents.
            foreach ((double strength, int sampleIndex) in profile
                         .Select((value, i) => (Math.Abs(value - average), i))
                         .OrderByDescending(sample => sample.Item1)
                         .Take(3)
                         .Where(sample => sample.Item1 >= 0.045))
            {
                // Sample index 12 of 48 gives a quarter turn, which is PI/2.
                double midAngle = Math.PI * 2 * sampleIndex / 48.0;
                // Keep accents inside one tempo step so strong and weak-ring texture both stay audible.
                double localStart = sampleIndex / 48.0 * 0.72;
                // Because strength is at least 0.045, gain starts near 0.106. It reaches the 0.18
                // cap from a strength of 0.1375 upward.
                double gain = Math.Clamp(0.07 + strength * 0.8, 0.07, 0.18);
                accents.Add(new CircularTextureAccent(
                    index,
                    offset + localStart,
                    distanceRatio,
                    midAngle,
                    gain));
            }

            offset += 0.72;
        }

        return accents;
    }

    /// <summary>
    /// Standard equal-temperament conversion, where MIDI 69 gives 440 Hz and 81 gives 880 Hz.
    /// </summary>
    private static double MidiToFrequency(int midiNote) => 440.0 * Math.Pow(2.0, (midiNote - 69) / 12.0);
}
