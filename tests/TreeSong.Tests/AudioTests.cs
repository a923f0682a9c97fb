/*
 * Checks rendering and WAV export end to end. Mapped layers must render to a bounded, repeatable
 * buffer that round-trips through a 16-bit WAV. A transposed note must land at its pitch, every
 * synth voice must sound different, and sample voices must play, repitch and cut a WAV file. Pitch
 * is measured by counting zero crossings over a window that avoids the attack and release.
 */
using NAudio.Wave;
using TreeSong.Core;

namespace TreeSong.Tests;

public class AudioTests : TemporaryFolderTest
{
    [Fact]
    public void MappedLayersRenderToSoundThatExportsAsWav()
    {
        var source = TestImages.RingSource();
        var settings = SonificationSettings.Default;
        var layers = new ISonificationMapper[] { new GrowthMelodyMapper(), new GrowthPulseMapper(), new GrowthDroneMapper() }
            .Select(mapper => (SonificationTempo.Apply(mapper.CreateLayer(source, settings), settings), 0.5))
            .ToArray();
        // Mirrors how the renderer sizes its buffer: the last note's end plus the release of its
        // tone's voice.
        var end = layers.SelectMany(pair => pair.Item1.Events.Select(soundEvent =>
            soundEvent.StartSeconds + soundEvent.DurationSeconds + SoundVoice.ForTone(soundEvent.Tone).ReleaseSeconds)).Max();

        var buffer = new SynthAudioRenderer().Render(layers);

        Assert.Equal(44100, buffer.SampleRate);
        Assert.Equal((int)Math.Ceiling(end * 44100), buffer.Samples.Length);
        // Every sample must stay within full scale.
        Assert.All(buffer.Samples, sample => Assert.InRange(sample, -1f, 1f));
        Assert.True(buffer.Samples.Max(Math.Abs) > 0.05);
        // A second render of the same layers must match sample for sample, because the renderer's
        // pitch variation starts from a fixed seed.
        Assert.Equal(buffer.Samples, new SynthAudioRenderer().Render(layers).Samples);

        var path = Path.Combine(folder, "song.wav");
        WavFileExporter.Export(path, buffer);
        using var reader = new WaveFileReader(path);
        Assert.Equal(new WaveFormat(44100, 16, 1), reader.WaveFormat);
        Assert.Equal(buffer.Samples.Length, reader.SampleCount);
    }

    [Fact]
    public void ANoteSoundsAtItsTransposedPitchAndBalanceZeroSilencesItsLayer()
    {
        // Brightness 0 leaves only the fundamental and decay 0 holds it, so the +12 semitone shift
        // turns 440 Hz into a clean 880 Hz.
        var voice = SoundVoice.Create(SynthVoiceKind.SoftOrgan, brightness: 0, decay: 0) with { PitchSemitones = 12 };
        var note = new SoundLayer("Note", [new MusicalEvent(0, 1, 440, 0.5, SynthTone.Pad)], voice);
        var renderer = new SynthAudioRenderer();

        var samples = renderer.Render([(note, 1.0)]).Samples;

        Assert.Equal(880, ZeroCrossingsPerSecond(samples, 0.1, 0.9), 1.0);
        // A layer at balance 0 adds nothing, so the mix equals the single layer alone.
        Assert.Equal(samples, renderer.Render([(note, 1.0), (note with { Name = "Muted" }, 0.0)]).Samples);
        Assert.All(renderer.Render([(note, 0.0)]).Samples, sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void EveryVoiceKindHasItsOwnSoundAndMixPeaksAreScaledToFit()
    {
        var renderer = new SynthAudioRenderer();
        // Amplitude 3 drives each note past full scale, so the renderer's peak scaling should
        // bring every peak back to exactly 1.
        var sounds = Enum.GetValues<SynthVoiceKind>()
            .Select(kind => renderer.Render([(new SoundLayer("Note", [new MusicalEvent(0, 0.3, 220, 3, SynthTone.Pluck)], SoundVoice.Create(kind, brightness: 0.6)), 1.0)]).Samples)
            .ToArray();

        // The first 4000 samples, about 91 ms at 44,100 Hz, must differ between every pair of
        // voice kinds.
        Assert.Equal(sounds.Length, sounds.Select(samples => string.Join(",", samples.Take(4000))).Distinct().Count());
        Assert.All(sounds, samples => Assert.Equal(1f, samples.Max(Math.Abs), 5));
    }

    [Fact]
    public void ASampleVoicePlaysTheFileAndAMissingFileIsNamed()
    {
        var path = Path.Combine(folder, "tone.wav");
        // A 300 Hz stereo tone at 8 kHz, one second long.
        using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 2)))
        {
            for (var frame = 0; frame < 8000; frame++)
            {
                var value = (float)(0.5 * Math.Sin(2 * Math.PI * 300 * frame / 8000.0));
                writer.WriteSample(value);
                writer.WriteSample(value);
            }
        }

        // With PitchSample false the file plays at its own speed, so the 300 Hz tone stays at 300
        // Hz and runs out after one second.
        var voice = SoundVoice.Create(SynthVoiceKind.FeltMallet, 0.01, 0.05, 0.3, 0) with { SourceKind = SoundSourceKind.Sample, SamplePath = path, PitchSample = false };
        var layer = new SoundLayer("Sample", [new MusicalEvent(0, 2, 440, 0.8, SynthTone.Pluck)], voice);
        var renderer = new SynthAudioRenderer();

        var own = renderer.Render([(layer, 1.0)]).Samples;
        // Repitched from A3 (220 Hz) to A4, the sample plays an octave up and ends in half the time.
        var pitched = renderer.Render([(layer with { Voice = voice with { PitchSample = true, SampleRootMidiNote = 57 } }, 1.0)]).Samples;
        var cut = renderer.Render([(layer with { Voice = voice with { SampleStartSeconds = 0.5, SampleLengthSeconds = 0.25 } }, 1.0)]).Samples;

        Assert.Equal(300, ZeroCrossingsPerSecond(own, 0.1, 0.9), 2.0);
        // At 1.2 s the one-second file has run out, so the unpitched render is silent there.
        Assert.Equal(0f, own[(int)(1.2 * 44100)]);
        Assert.Equal(600, ZeroCrossingsPerSecond(pitched, 0.1, 0.45), 3.0);
        // Played at double speed, the file ends at 0.5 s, so 0.6 s is silent.
        Assert.Equal(0f, pitched[(int)(0.6 * 44100)]);
        // The cut plays file time 0.5 s to 0.75 s. At 0.2 s that is file frame 5600, exactly 210
        // cycles of the 300 Hz sine and so zero, which is why the check steps three samples on.
        Assert.NotEqual(0f, cut[(int)(0.2 * 44100) + 3]);
        // By 0.3 s the 0.25-second cut has ended.
        Assert.Equal(0f, cut[(int)(0.3 * 44100)]);

        var missing = Path.Combine(folder, "missing.wav");
        // A missing file surfaces as an InvalidOperationException whose message names the path.
        var exception = Assert.Throws<InvalidOperationException>(() => renderer.Render([(layer with { Voice = voice with { SamplePath = missing } }, 1.0)]));
        Assert.Contains("missing.wav", exception.Message);
    }

    /// <summary>
    /// Counts sign changes between neighbouring samples in the window; for example, an 880 Hz tone
    /// gives 1408 crossings over 0.8 s, and 1408 / 2 / 0.8 = 880.
    /// </summary>
    private static double ZeroCrossingsPerSecond(float[] samples, double fromSeconds, double toSeconds)
    {
        var from = (int)(fromSeconds * 44100);
        var to = (int)(toSeconds * 44100);
        var crossings = 0;
        for (var index = from + 1; index < to; index++)
        {
            if ((samples[index - 1] < 0) != (samples[index] < 0))
                crossings++;
        }

        // Two crossings per cycle.
        return crossings / 2.0 / (toSeconds - fromSeconds);
    }
}
