/*
 * Samples image luminance on a 16-by-7 polar grid around the pith and turns each cell into a quiet
 * pad tone. Angle maps to time and radius maps to pitch band, which yields 112 events per layer.
 */
namespace TreeSong.Core;

/// <summary>
/// Renders a compact time-by-frequency view of normalized luminance around the pith.
/// </summary>
public sealed class RingSpectrogramMapper : ISonificationMapper
{
    /// <summary>
    /// Angular steps are 22.5 degrees apart and start 0.16 s apart, so the onsets span 0 to 2.4 s.
    /// </summary>
    public const int TimeSteps = 16;
    public const int PitchBands = 7;

    public string Name => "Ring spectrogram";

    public SoundLayer CreateLayer(SonificationSource source, SonificationSettings settings)
    {
        List<MusicalEvent> events = new();

        for (int time = 0; time < TimeSteps; time++)
        {
            double angle = Math.PI * 2 * time / TimeSteps;

            // Near radii become low pitches and outer radii become high pitches.
            double sourceRadius = source.WoodRegion.DistanceToBoundary(source.Pith, angle) * 0.9;
            for (int band = 0; band < PitchBands; band++)
            {
                // Bands sit at 1/8 through 7/8 of 90% of the distance to the wood boundary. Band 0
                // is the innermost band.
                double radius = sourceRadius * (band + 1) / (PitchBands + 1.0);
                double luminance = source.Image.GetLuminance(
                    source.Pith.X + Math.Cos(angle) * radius,
                    source.Pith.Y + Math.Sin(angle) * radius);
                // Bands are four semitones apart. For example, root 60 gives MIDI 48 through 72.
                double frequency = MidiToFrequency(settings.RootMidiNote - 12 + band * 4);
                // Brighter pixels are louder. A luminance of 1 would give a gain of 0.05.
                events.Add(new MusicalEvent(
                    time * 0.16,
                    Math.Clamp(settings.SpectrogramBandLengthSeconds, 0.15, 0.8),
                    frequency,
                    0.015 + luminance * 0.035,
                    SynthTone.Pad));
            }
        }

        return new SoundLayer(Name, events);
    }

    private static double MidiToFrequency(int midiNote) => 440.0 * Math.Pow(2.0, (midiNote - 69) / 12.0);
}
