using NAudio.Wave;

namespace TreeSong.Core;

/// <summary>
/// Renders the mix to 44,100 Hz mono float samples. Each event sounds with its layer's voice, or
/// with its tone's voice when the layer has none, at its amplitude times the layer's balance.
/// Synth voices are additive partials shaped per voice kind; sample voices play a WAV file. Pitch
/// variation comes from a fixed seed, so one mix always renders the same.
/// </summary>
public sealed class SynthAudioRenderer : IAudioRenderer
{
    public const int SampleRate = 44100;
    private const int VariationSeed = 20231;
    private const double MinimumRampSeconds = 0.002;
    // Decay 1 fades a note to 1/e in a sixth of a second after its attack.
    private const double DecayPerSecond = 6.0;

    /// <summary>
    /// Partials as frequency ratios and amplitudes; Damping makes upper partials fade faster,
    /// Noise adds breath or scrape, Crackle adds sparse clicks, Vibrato is a depth at 5 Hz and
    /// PitchDrop a start ratio that falls to the note's pitch.
    /// </summary>
    private sealed record Timbre(
        double[] Ratios,
        double[] Amplitudes,
        double Damping = 0,
        double Noise = 0,
        double Crackle = 0,
        double Vibrato = 0,
        double PitchDrop = 1);

    private static readonly Dictionary<SynthVoiceKind, Timbre> Timbres = new()
    {
        [SynthVoiceKind.FeltMallet] = new([1, 2, 3, 4], [1, 0.35, 0.12, 0.05], Damping: 8),
        [SynthVoiceKind.SoftPiano] = new([1, 2.001, 3.004, 4.01, 5.02, 6.03], [1, 0.5, 0.33, 0.25, 0.2, 0.16], Damping: 3),
        [SynthVoiceKind.AiryFlute] = new([1, 2, 3], [1, 0.2, 0.08], Noise: 0.12, Vibrato: 0.004),
        [SynthVoiceKind.LowThump] = new([1, 2], [1, 0.2], Damping: 10, Noise: 0.05, PitchDrop: 2.5),
        [SynthVoiceKind.WoodenTap] = new([1, 2.76, 5.4, 8.93], [1, 0.5, 0.25, 0.12], Damping: 20, Noise: 0.1),
        [SynthVoiceKind.BrushedTick] = new([1, 3.1], [0.3, 0.1], Damping: 10, Noise: 1),
        [SynthVoiceKind.WarmAir] = new([1, 1.005, 2], [1, 0.8, 0.15], Noise: 0.08),
        [SynthVoiceKind.BowedWood] = new([1, 2, 3, 4, 5, 6, 7, 8], [1, 0.5, 0.33, 0.25, 0.2, 0.17, 0.14, 0.12], Noise: 0.03, Vibrato: 0.005),
        [SynthVoiceKind.SoftOrgan] = new([1, 2, 3, 4, 6, 8], [1, 0.6, 0.3, 0.25, 0.1, 0.08]),
        [SynthVoiceKind.SoftStrings] = new([1, 1.003, 0.997, 2, 3, 4], [0.6, 0.5, 0.5, 0.3, 0.2, 0.12], Vibrato: 0.003),
        [SynthVoiceKind.MutedChime] = new([1, 2.4, 4.0, 5.2], [1, 0.5, 0.3, 0.2], Damping: 6),
        [SynthVoiceKind.SubtleCrackle] = new([1], [0.15], Damping: 4, Crackle: 1),
    };

    public AudioBuffer Render(IEnumerable<(SoundLayer layer, double balance)> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        var notes = layers
            .SelectMany(pair => pair.layer.Events.Select(
                soundEvent => (Event: soundEvent, Voice: pair.layer.Voice ?? SoundVoice.ForTone(soundEvent.Tone), Balance: pair.balance)))
            .ToArray();
        // The buffer holds the end of the last note and its release.
        var endSeconds = notes
            .Select(note => note.Event.StartSeconds + note.Event.DurationSeconds + Release(note.Voice))
            .DefaultIfEmpty(0)
            .Max();
        var samples = new float[(int)Math.Ceiling(endSeconds * SampleRate)];
        var random = new Random(VariationSeed);
        var sampleFiles = new Dictionary<string, (float[] Samples, int SampleRate)>();

        foreach (var (soundEvent, voice, balance) in notes)
        {
            var variation = voice.PitchVariationSemitones * (random.NextDouble() * 2 - 1);
            var frequency = soundEvent.FrequencyHz * Math.Pow(2, (voice.PitchSemitones + variation) / 12);
            var source = voice.SourceKind == SoundSourceKind.Sample
                ? SampleSource(voice, frequency, sampleFiles)
                : SynthSource(voice, frequency, new Random(random.Next()));
            var gain = soundEvent.Amplitude * balance;
            var start = (int)Math.Round(soundEvent.StartSeconds * SampleRate);
            var length = (int)Math.Ceiling((soundEvent.DurationSeconds + Release(voice)) * SampleRate);
            for (var index = 0; index < length && start + index < samples.Length; index++)
            {
                var time = index / (double)SampleRate;
                samples[start + index] += (float)(gain * Envelope(voice, soundEvent.DurationSeconds, time) * source(time));
            }
        }

        // A mix that peaks above full scale is scaled down as a whole.
        var peak = samples.Select(Math.Abs).DefaultIfEmpty(0).Max();
        if (peak > 1)
        {
            for (var index = 0; index < samples.Length; index++)
                samples[index] /= peak;
        }

        return new AudioBuffer(SampleRate, samples);
    }

    private static double Release(SoundVoice voice) => Math.Max(voice.ReleaseSeconds, MinimumRampSeconds);

    /// <summary>
    /// A linear attack, then an exponential fade set by Decay (0 holds the note), then a linear
    /// release to silence after the note's duration.
    /// </summary>
    private static double Envelope(SoundVoice voice, double durationSeconds, double time)
    {
        var attack = Math.Max(voice.AttackSeconds, MinimumRampSeconds);
        var held = Math.Min(time, durationSeconds);
        var level = held < attack ? held / attack : Math.Exp(-voice.Decay * DecayPerSecond * (time - attack));
        return time <= durationSeconds ? level : level * Math.Max(0, 1 - (time - durationSeconds) / Release(voice));
    }

    /// <summary>
    /// Brightness scales each partial by brightness to the power of its ratio above the
    /// fundamental, so 0 leaves the plain fundamental.
    /// </summary>
    private static Func<double, double> SynthSource(SoundVoice voice, double frequency, Random noise)
    {
        var timbre = Timbres[voice.SynthVoice];
        var brightness = Math.Clamp(voice.Brightness, 0, 1);
        var weights = timbre.Ratios
            .Select((ratio, index) => frequency * ratio < SampleRate / 2.0
                ? timbre.Amplitudes[index] * Math.Pow(brightness, Math.Max(0, ratio - 1)) / timbre.Amplitudes.Sum()
                : 0)
            .ToArray();
        const double pitchDropSeconds = 0.03;
        const double vibratoHz = 5;

        return time =>
        {
            // The phase integrates the falling start pitch and the vibrato.
            var cycles = frequency * (time + (timbre.PitchDrop - 1) * pitchDropSeconds * (1 - Math.Exp(-time / pitchDropSeconds)))
                + timbre.Vibrato * frequency / (2 * Math.PI * vibratoHz) * Math.Sin(2 * Math.PI * vibratoHz * time);
            var value = 0.0;
            for (var index = 0; index < weights.Length; index++)
            {
                if (weights[index] != 0)
                    value += weights[index] * Math.Exp(-timbre.Damping * (timbre.Ratios[index] - 1) * time) * Math.Sin(2 * Math.PI * timbre.Ratios[index] * cycles);
            }

            if (timbre.Noise > 0)
                value += timbre.Noise * (noise.NextDouble() * 2 - 1) * 0.5;
            if (timbre.Crackle > 0 && noise.NextDouble() < 0.002)
                value += timbre.Crackle * (noise.NextDouble() * 2 - 1);
            return value;
        };
    }

    /// <summary>
    /// Plays the sample from SampleStartSeconds for SampleLengthSeconds (0 plays to the end),
    /// repitched from SampleRootMidiNote to the note's frequency when PitchSample is set.
    /// </summary>
    private static Func<double, double> SampleSource(
        SoundVoice voice,
        double frequency,
        Dictionary<string, (float[] Samples, int SampleRate)> sampleFiles)
    {
        var path = voice.SamplePath ?? string.Empty;
        if (!sampleFiles.TryGetValue(path, out var file))
        {
            file = ReadSample(path);
            sampleFiles[path] = file;
        }

        var (data, rate) = file;
        var offset = voice.SampleStartSeconds * rate;
        var end = voice.SampleLengthSeconds > 0 ? Math.Min(data.Length, offset + voice.SampleLengthSeconds * rate) : data.Length;
        var speed = voice.PitchSample ? frequency / (440.0 * Math.Pow(2, (voice.SampleRootMidiNote - 69) / 12.0)) : 1;

        return time =>
        {
            var position = offset + time * rate * speed;
            if (position >= end - 1)
                return 0;
            var index = (int)position;
            return data[index] + (data[index + 1] - data[index]) * (position - index);
        };
    }

    /// <summary>
    /// Reads a PCM or float WAV and mixes its channels to mono.
    /// </summary>
    private static (float[] Samples, int SampleRate) ReadSample(string path)
    {
        try
        {
            using var reader = new WaveFileReader(path);
            var provider = reader.ToSampleProvider();
            var channels = provider.WaveFormat.Channels;
            var interleaved = new List<float>();
            var block = new float[4096 * channels];
            int read;
            while ((read = provider.Read(block)) > 0)
                interleaved.AddRange(block.AsSpan(0, read));

            var mono = new float[interleaved.Count / channels];
            for (var frame = 0; frame < mono.Length; frame++)
            {
                for (var channel = 0; channel < channels; channel++)
                    mono[frame] += interleaved[frame * channels + channel] / channels;
            }

            return (mono, provider.WaveFormat.SampleRate);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException($"The sound sample \"{path}\" could not be read: {exception.Message}", exception);
        }
    }
}
