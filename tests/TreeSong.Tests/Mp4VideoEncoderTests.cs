/*
 * Checks that PNG frames and a WAV file are encoded into an MP4 with an H.264 video stream and an
 * AAC audio stream, and that cancellation and FFmpeg failures surface as exceptions. Each test
 * first builds its inputs with WriteFramesAndAudio: FFmpeg's test source writes the frames and the
 * synth renderer writes the tone. `Run` starts an external program and captures its standard
 * output, so `ffmpeg` and `ffprobe` must be on the path. `Recorder` stores every progress value
 * and can run a callback on each report, which lets a test cancel partway through an encode.
 */
using System.Diagnostics;
using TreeSong.Core;

namespace TreeSong.Tests;

public class Mp4VideoEncoderTests : TemporaryFolderTest
{
    [Fact]
    public async Task OddSizedFramesAndAWavEncodeToH264AndAac()
    {
        // The frames are 33 × 21, so both dimensions are odd.
        var (framePattern, audioPath) = WriteFramesAndAudio();
        var output = Path.Combine(folder, "song.mp4");
        var progress = new Recorder();

        await Mp4VideoEncoder.EncodeAsync(output, framePattern, audioPath, 0.5, progress, CancellationToken.None);

        // With `csv=p=0`, ffprobe prints one codec name per stream on its own line, video first
        // and then audio here; `Trim` drops the trailing newline.
        Assert.Equal("h264\naac", Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", output).Trim());
        // The last progress report must be exactly 1, and every report must lie between 0 and 1.
        Assert.Equal(1, progress.Values[^1]);
        Assert.All(progress.Values, value => Assert.InRange(value, 0, 1));
    }

    [Fact]
    public async Task CancellingOrFailingEncodesThrow()
    {
        var (framePattern, audioPath) = WriteFramesAndAudio();
        using var cancellation = new CancellationTokenSource();
        // Cancels the token on the first progress report, so the encode is cancelled after it has
        // started.
        var cancelOnProgress = new Recorder(cancellation.Cancel);

        // `ThrowsAnyAsync` also accepts derived exceptions such as `TaskCanceledException`.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Mp4VideoEncoder.EncodeAsync(Path.Combine(folder, "a.mp4"), framePattern, audioPath, 0.5, cancelOnProgress, cancellation.Token));

        // No files match this frame pattern, so FFmpeg fails; progress can be null.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Mp4VideoEncoder.EncodeAsync(Path.Combine(folder, "b.mp4"), Path.Combine(folder, "none-%06d.png"), audioPath, 0.5, null, CancellationToken.None));
        Assert.Contains("FFmpeg failed", failure.Message);
    }

    private (string FramePattern, string AudioPath) WriteFramesAndAudio()
    {
        var framePattern = Path.Combine(folder, "frame-%06d.png");
        // FFmpeg's test pattern gives fifteen 33 × 21 frames, half a second at 30 frames a second.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=33x21:rate=30", "-frames:v", "15", "-start_number", "0", framePattern);
        var audioPath = Path.Combine(folder, "tree-music.wav");
        var tone = new SoundLayer("Tone", [new MusicalEvent(0, 0.4, 220, 0.5, SynthTone.Pad)]);
        WavFileExporter.Export(audioPath, new SynthAudioRenderer().Render([(tone, 1.0)]));
        return (framePattern, audioPath);
    }

    private static string Run(string program, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(program) { RedirectStandardOutput = true };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        // Reading standard output to the end before `WaitForExit` keeps a full output pipe from
        // blocking the child process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit code fails the test here, before any output is used.
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>
    /// Keeps every reported value in order and then calls the optional callback.
    /// </summary>
    private sealed class Recorder(Action? onReport = null) : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value)
        {
            Values.Add(value);
            onReport?.Invoke();
        }
    }
}
