/*
 * Plays eight pluck voices, one per radial taken every 45 degrees starting from the primary sample
 * path's angle. Each radial is sampled and its ring boundaries are detected. The resulting ring
 * widths become a note sequence at one fixed pitch per lane. All lanes start at time zero and
 * overlap one another. GetVoiceEvents produces the per-lane events, which CreateLayer turns into
 * pluck MusicalEvents.
 */
using System.Linq;

namespace TreeSong.Core;

/// <summary>
/// Maps eight fixed compass radials into plucked rhythmic voices.
/// </summary>
public sealed class CompassGrowthMapper : ISonificationMapper
{
    /// <summary>
    /// Semitone offsets above the root, one per lane. The array length also sets how many radials
    /// are sampled.
    /// </summary>
    private static readonly int[] VoiceIntervals = [0, 4, 7, 12, 2, 9, 14, 16];
    private readonly RadialProfileSampler sampler = new();
    private readonly IRingBoundaryDetector detector = new ContrastPeakRingBoundaryDetector();

    public string Name => "Compass growth";

    public SoundLayer CreateLayer(SonificationSource source, SonificationSettings settings)
    {
        return new SoundLayer(
            Name,
            GetVoiceEvents(source, settings)
                .Select(voiceEvent => new MusicalEvent(
                    voiceEvent.StartSeconds,
                    voiceEvent.DurationSeconds,
                    voiceEvent.FrequencyHz,
                    voiceEvent.Gain,
                    SynthTone.Pluck))
                .ToArray());
    }

    public IReadOnlyList<CompassGrowthVoiceEvent> GetVoiceEvents(SonificationSource source, SonificationSettings settings)
    {
        List<CompassGrowthVoiceEvent> events = new();
        double start = source.PrimaryAnalysis.Sample.Path.AngleDegrees;

        for (int lane = 0; lane < VoiceIntervals.Length; lane++)
        {
            // Lane 3 with a path angle of 10 degrees samples at 145 degrees. Angles past 360 are
            // passed on unchanged.
            RadialSample sample = sampler.Sample(source.Image, source.WoodRegion, source.Pith, start + lane * 45);
            IReadOnlyList<double> widths = GrowthMelodyMapper
                .GetWidths(detector.Detect(sample));
            // A radial with no detectable widths contributes no events, but the lanes after it are
            // still processed.
            if (widths.Count == 0)
            {
                continue;
            }

            double time = 0;
            foreach (double width in widths)
            {
                // Ring width controls duration and gain, so wide growth stands out from narrow rings.
                double normalized = GrowthMelodyMapper.Normalize(width, widths);
                // A normalized width of 0.5 gives a duration of 0.39 s and a gain of 0.1.
                double duration = 0.18 + normalized * 0.42;
                events.Add(new CompassGrowthVoiceEvent(
                    lane,
                    time,
                    duration,
                    MidiToFrequency(settings.RootMidiNote + VoiceIntervals[lane]),
                    0.07 + normalized * 0.06));
                // The next note starts at 94% of the current duration, so consecutive plucks
                // overlap slightly. For example, a 0.39 s note is followed 0.3666 s later.
                time += duration * 0.94;
            }
        }

        return events;
    }

    private static double MidiToFrequency(int midiNote) => 440.0 * Math.Pow(2.0, (midiNote - 69) / 12.0);
}
