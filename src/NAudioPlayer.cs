using NAudio.Wave;
using TreeSong.Core;

namespace TreeSong;

/// <summary>
/// Plays one AudioBuffer at a time through NAudio's WaveOut, the event-driven player that NAudio 3
/// renamed from WaveOutEvent. A failure to start or to keep playing is raised as PlaybackFailed
/// rather than thrown.
/// </summary>
public sealed class NAudioPlayer : IDisposable
{
    private WaveOut? output;

    public event EventHandler? PlaybackStopped;

    public event EventHandler<AudioPlaybackFailedEventArgs>? PlaybackFailed;

    public bool IsPlaying => output?.PlaybackState == PlaybackState.Playing;

    /// <summary>
    /// Stops whatever plays, then plays the buffer as mono float samples.
    /// </summary>
    public void Play(AudioBuffer buffer)
    {
        Stop();
        try
        {
            var bytes = new byte[buffer.Samples.Length * sizeof(float)];
            Buffer.BlockCopy(buffer.Samples, 0, bytes, 0, bytes.Length);
            output = new WaveOut();
            output.PlaybackStopped += Output_PlaybackStopped;
            output.Init(new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(buffer.SampleRate, 1)));
            output.Play();
        }
        catch (Exception exception)
        {
            Stop();
            PlaybackFailed?.Invoke(this, new AudioPlaybackFailedEventArgs(exception));
        }
    }

    /// <summary>
    /// Detaches the output before stopping it, so a stop asked for here raises no event.
    /// </summary>
    public void Stop()
    {
        if (output is null)
            return;

        var stopped = output;
        output = null;
        stopped.PlaybackStopped -= Output_PlaybackStopped;
        stopped.Stop();
        stopped.Dispose();
    }

    public void Dispose() => Stop();

    private void Output_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
            PlaybackFailed?.Invoke(this, new AudioPlaybackFailedEventArgs(e.Exception));
        else
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class AudioPlaybackFailedEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}
