/*
 * Builds a pulse ostinato from up to ten ring boundaries that are at least 3 pixels out. For each
 * ring, a 16-point circular profile is sampled at the boundary's relative distance along the
 * primary path. Every profile point becomes one note whose gain follows that point's min-max
 * normalized value. Each ring fills a 0.9 s slot, so rings play one after another.
 */
using System.Linq;

namespace TreeSong.Core;

/// <summary>
/// Maps ring edges and silent angular steps into an endless loop section.
/// </summary>
public sealed class CircularTimeLoopMapper : ISonificationMapper
{
    private readonly CircularProfileSampler sampler = new();

    public string Name => "Circular time loop";

    public SoundLayer CreateLayer(SonificationSource source, SonificationSettings settings)
    {
        List<MusicalEvent> events = new();

        foreach ((RingBoundary boundary, int ringIndex) in source.PrimaryAnalysis.Boundaries
                     .Where(boundary => boundary.DistancePixels >= 3)
                     .Take(10)
                     .Select((boundary, index) => (boundary, index)))
        {
            // This small loop turns the ring's angular variation into a repeatable rhythmic ostinato.
            IReadOnlyList<double> profile = sampler.Sample(
                source.Image,
                source.WoodRegion,
                source.Pith,
                boundary.DistancePixels / source.PrimaryAnalysis.Sample.Path.LengthPixels,
                sampleCount: 16);
            double min = profile.Min();
            double max = profile.Max();

            for (int step = 0; step < profile.Count; step++)
            {
                // A nearly flat profile would divide by almost zero, so it is treated as uniform
                // mid strength. The gain then becomes 0.075.
                double normalized = max - min < 0.001 ? 0.5 : (profile[step] - min) / (max - min);
                // Rings step the base pitch up by whole tones, cycling every six rings, and steps
                // add 0 to 2 semitones. For example, ring 7 at step 5 with root 60 gives MIDI 64.
                double frequency = MidiToFrequency(settings.RootMidiNote + ringIndex % 6 * 2 + step % 3);
                // Each of the 16 steps is 0.05625 s apart. For example, ring 2 at step 4 starts at
                // 1.8 + 0.225 = 2.025 s.
                events.Add(new MusicalEvent(
                    ringIndex * 0.9 + step * 0.9 / profile.Count,
                    Math.Clamp(settings.TimeLoopStepLengthSeconds, 0.05, 0.5),
                    frequency,
                    0.045 + normalized * 0.06,
                    SynthTone.Pulse));
            }
        }

        return new SoundLayer(Name, events);
    }

    private static double MidiToFrequency(int midiNote) => 440.0 * Math.Pow(2.0, (midiNote - 69) / 12.0);
}
