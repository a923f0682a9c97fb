using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace TreeSong.Core;

/// <summary>
/// Encodes numbered PNG frames at 30 frames a second and a WAV track to an H.264/AAC MP4 by
/// running FFmpeg, an outside program: ffmpeg(.exe) beside the program, else the one on PATH.
/// </summary>
public static class Mp4VideoEncoder
{
    public static async Task EncodeAsync(
        string outputPath,
        string framePattern,
        string audioPath,
        double durationSeconds,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var besideProgram = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
        var startInfo = new ProcessStartInfo(File.Exists(besideProgram) ? besideProgram : "ffmpeg")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The pad filter rounds odd frame sizes up to even ones, which yuv420p needs; -progress
        // writes key=value lines to standard output.
        foreach (var argument in new[]
                 {
                     "-y", "-nostdin", "-hide_banner", "-loglevel", "error", "-progress", "pipe:1",
                     "-framerate", "30", "-i", framePattern, "-i", audioPath,
                     "-vf", "pad=ceil(iw/2)*2:ceil(ih/2)*2", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-r", "30",
                     "-c:a", "aac", "-movflags", "+faststart", outputPath
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            throw new InvalidOperationException("FFmpeg was not found. Install FFmpeg, or put ffmpeg.exe beside TreeSong.", exception);
        }

        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using (cancellationToken.Register(() => Kill(process)))
        {
            while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
            {
                // out_time_us counts the encoded time in microseconds.
                if (line.StartsWith("out_time_us=", StringComparison.Ordinal)
                    && durationSeconds > 0
                    && long.TryParse(line["out_time_us=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var microseconds))
                {
                    progress?.Report(Math.Clamp(microseconds / 1_000_000.0 / durationSeconds, 0, 1));
                }
            }

            await process.WaitForExitAsync(CancellationToken.None);
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"FFmpeg failed with exit code {process.ExitCode}: {(await errors).Trim()}");
        progress?.Report(1);
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The process has already exited.
        }
    }
}
