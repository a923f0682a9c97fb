/*
 * Turns the growth-interval widths of the primary ring analysis into three sound layers: a plucked
 * pentatonic melody, a fixed-pitch pulse and a two-note pad drone. GetWidths and Normalize on the
 * melody mapper are shared by the other two mappers, so every layer scales each width against the
 * same minimum and maximum of the piece. The drone reuses the pulse step of 0.24 plus 0.56 times
 * the normalized width, so it lasts as long as the pulse layer whenever that sum reaches at least
 * 3 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TreeSong.Core;

/// <summary>
/// Maps annual growth intervals to a major-pentatonic melody. Larger intervals
/// map to higher notes; widths are normalized per piece.
/// </summary>
public sealed class GrowthMelodyMapper : ISonificationMapper
{
    /// <summary>
    /// Semitone offsets above the root note; the last entry is the octave, and lookups wrap modulo
    /// six.
    /// </summary>
    private static readonly int[] PentatonicIntervals = { 0, 2, 4, 7, 9, 12 };

    public string Name => "Growth melody";

    public SoundLayer CreateLayer(SonificationSource source, SonificationSettings settings)
    {
        var widths = GetWidths(source.PrimaryAnalysis);
        var events = new List<MusicalEvent>();
        var time = 0.0;

        // The note index rises by one per interval and is shifted up to three steps for wider
        // intervals, then wrapped; at index 1 with normalized width 0.5, Math.Round(1.5) gives 2
        // (round half to even), so index 3 picks offset 7.
        foreach (var (width, index) in widths.Select(static (width, index) => (width, index)))
        {
            var normalizedWidth = Normalize(width, widths);
            // Durations run from 0.22 s for the narrowest interval to 0.90 s for the widest.
            var duration = 0.22 + normalizedWidth * 0.68;
            var noteOffset = PentatonicIntervals[(index + (int)Math.Round(normalizedWidth * 3.0)) % PentatonicIntervals.Length];

            events.Add(new MusicalEvent(
                StartSeconds: time,
                DurationSeconds: duration,
                FrequencyHz: MidiToFrequency(settings.RootMidiNote + noteOffset),
                Amplitude: 0.38 + normalizedWidth * 0.22,
                Tone: SynthTone.Pluck));

            // Advancing by 92% of the duration makes each note overlap the next slightly; a 0.56 s
            // note starts its successor 0.5152 s later.
            time += duration * 0.92;
        }

        return new SoundLayer(Name, events);
    }

    /// <summary>
    /// Equal-temperament conversion with MIDI note 69 at 440 Hz; note 81 gives 880 Hz.
    /// </summary>
    private static double MidiToFrequency(int midiNote) => 440.0 * Math.Pow(2.0, (midiNote - 69) / 12.0);

    internal static IReadOnlyList<double> GetWidths(RingAnalysis analysis) =>
        GrowthIntervals
            .Get(analysis)
            .Select(interval => interval.WidthPixels)
            .ToArray();

    /// <summary>
    /// Scales a value into 0..1 between the list's minimum and maximum; an empty list or a spread
    /// under 0.001 returns the midpoint 0.5, which also avoids dividing by zero. With widths 2, 6
    /// and 10, the value 6 maps to 0.5.
    /// </summary>
    internal static double Normalize(double value, IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0.5;
        }

        var minimum = values.Min();
        var maximum = values.Max();

        if (maximum - minimum < 0.001)
        {
            return 0.5;
        }

        return Math.Clamp((value - minimum) / (maximum - minimum), 0.0, 1.0);
    }
}

/// <summary>
/// Provides an optional rhythmic layer where ring width controls pulse density.
/// </summary>
public sealed class GrowthPulseMapper : ISonificationMapper
{
    public string Name => "Growth pulse";

    public SoundLayer CreateLayer(SonificationSource source, SonificationSettings settings)
    {
        var widths = GrowthMelodyMapper.GetWidths(source.PrimaryAnalysis);
        var events = new List<MusicalEvent>();
        var time = 0.0;

        foreach (var width in widths)
        {
            var normalizedWidth = GrowthMelodyMapper.Normalize(width, widths);
            // Wider intervals give a longer gap, from 0.24 s to 0.80 s, so wide growth thins the
            // pulse out.
            var interval = 0.24 + normalizedWidth * 0.56;

            // The configured pulse length is clamped to 0.08..0.35 s.
            events.Add(new MusicalEvent(
                StartSeconds: time,
                DurationSeconds: Math.Clamp(settings.PulseLengthSeconds, 0.08, 0.35),
                FrequencyHz: 110,
                Amplitude: 0.2 + normalizedWidth * 0.22,
                Tone: SynthTone.Pulse));

            time += interval;
        }

        return new SoundLayer(Name, events);
    }
}

/// <summary>
/// Provides a low root tone controlled by RootMidiNote and the analysed period.
/// </summary>
public sealed class GrowthDroneMapper : ISonificationMapper
{
    public string Name => "Growth drone";

    public SoundLayer CreateLayer(SonificationSource source, SonificationSettings settings)
    {
        var widths = GrowthMelodyMapper.GetWidths(source.PrimaryAnalysis);
        // With no intervals the drone is silent rather than falling back to the 3-second minimum.
        if (widths.Count == 0)
        {
            return new SoundLayer(Name, Array.Empty<MusicalEvent>());
        }

        // Sums the same per-interval step the pulse layer uses, floored at 3 seconds.
        var totalDuration = Math.Max(
            3.0,
            widths.Sum(width =>
            {
                var normalizedWidth = GrowthMelodyMapper.Normalize(width, widths);
                return 0.24 + normalizedWidth * 0.56;
            }));

        // Same MIDI formula two octaves (24 semitones) below the root; root 60 gives about 65.4
        // Hz.
        var frequency = 440.0 * Math.Pow(2.0, (settings.RootMidiNote - 24 - 69) / 12.0);

        // The second pad sits a fifth above (ratio 1.5), enters 0.15 s later and is shortened by
        // the same amount, so both end together.
        return new SoundLayer(
            Name,
            new[]
            {
                new MusicalEvent(
                    StartSeconds: 0,
                    DurationSeconds: totalDuration,
                    FrequencyHz: frequency,
                    Amplitude: 0.28,
                    Tone: SynthTone.Pad),
                new MusicalEvent(
                    StartSeconds: 0.15,
                    DurationSeconds: totalDuration - 0.15,
                    FrequencyHz: frequency * 1.5,
                    Amplitude: 0.16,
                    Tone: SynthTone.Pad)
            });
    }
}
