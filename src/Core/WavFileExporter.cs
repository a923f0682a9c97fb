using NAudio.Wave;

namespace TreeSong.Core;

public static class WavFileExporter
{
    /// <summary>
    /// Writes the buffer as a 16-bit PCM mono WAV at its own sample rate.
    /// </summary>
    public static void Export(string path, AudioBuffer buffer)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(buffer.SampleRate, 16, 1));
        writer.WriteSamples(buffer.Samples, 0, buffer.Samples.Length);
    }
}
