// Stand-in for NAudio.Wave.WasapiPlayer (NAudio.Wasapi 3.3.0, Windows only: the real player renders
// to a WASAPI output device). Built only on non-Windows systems, which have no such device here: after
// Init and Play it reads its provider on a background thread at playback speed and discards the
// samples, and raises PlaybackStopped on that thread when the provider ends or Stop is called.
using System.Diagnostics;

namespace NAudio.Wave;

public class WasapiPlayer : IWavePlayer, IAsyncDisposable
{
    private readonly Lock _stateLock = new();
    private IWaveProvider? _provider;
    private PlaybackState _playbackState;
    private CancellationTokenSource? _playbackCts;
    private Thread? _playbackThread;
    private TaskCompletionSource? _playbackEnded;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public PlaybackState PlaybackState
    {
        get
        {
            using (_stateLock.EnterScope())
            {
                return _playbackState;
            }
        }
    }

    public WaveFormat OutputWaveFormat =>
        _provider?.WaveFormat ?? throw new InvalidOperationException("Init must be called first");

    /// <summary>
    /// 0.0 to 1.0. Kept for the caller only: the samples are discarded, so there is nothing to scale.
    /// </summary>
    public float Volume { get; set; } = 1f;

    public void Init(IWaveProvider waveProvider)
    {
        _provider = waveProvider;
    }

    /// <summary>
    /// Starts a new playback thread from Stopped, or resumes the running one from Paused.
    /// </summary>
    public void Play()
    {
        using (_stateLock.EnterScope())
        {
            if (_provider == null)
            {
                throw new InvalidOperationException("Init must be called before Play");
            }

            if (_playbackState == PlaybackState.Stopped)
            {
                var provider = _provider;
                var cts = new CancellationTokenSource();
                var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _playbackCts = cts;
                _playbackEnded = ended;
                _playbackThread = new Thread(() => PlaybackLoop(provider, cts.Token, ended))
                {
                    IsBackground = true,
                    Name = "WasapiPlayer stand-in"
                };
                _playbackThread.Start();
            }

            _playbackState = PlaybackState.Playing;
        }
    }

    public void Pause()
    {
        using (_stateLock.EnterScope())
        {
            if (_playbackState == PlaybackState.Playing)
            {
                _playbackState = PlaybackState.Paused;
            }
        }
    }

    /// <summary>
    /// Ends the running playback; its thread then raises PlaybackStopped.
    /// </summary>
    public void Stop()
    {
        using (_stateLock.EnterScope())
        {
            if (_playbackState == PlaybackState.Stopped)
            {
                return;
            }

            _playbackState = PlaybackState.Stopped;
            _playbackCts?.Cancel();
        }
    }

    /// <summary>
    /// Stops and waits for the playback thread, so the provider is no longer read afterwards.
    /// </summary>
    public void Dispose()
    {
        Stop();

        var thread = _playbackThread;

        if (thread != null && thread != Thread.CurrentThread)
        {
            thread.Join();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Stop();

        var ended = _playbackEnded;

        if (ended != null && _playbackThread != Thread.CurrentThread)
        {
            await ended.Task;
        }
    }

    /// <summary>
    /// Reads 10 ms at a time and, after each read, waits until that much audio would have been
    /// played, so the provider is consumed at playback speed and the end is seen after the stream's
    /// duration. Time spent paused does not count.
    /// </summary>
    private void PlaybackLoop(IWaveProvider provider, CancellationToken token, TaskCompletionSource ended)
    {
        Exception? exception = null;

        try
        {
            var format = provider.WaveFormat;
            var buffer = new byte[Math.Max(1, format.AverageBytesPerSecond / 100 / format.BlockAlign) * format.BlockAlign];
            var clock = new Stopwatch();
            long bytesPlayed = 0;

            while (!token.IsCancellationRequested)
            {
                if (PlaybackState == PlaybackState.Paused)
                {
                    clock.Stop();
                    token.WaitHandle.WaitOne(10);
                    continue;
                }

                clock.Start();

                var read = provider.Read(buffer);

                if (read == 0)
                {
                    break;
                }

                bytesPlayed += read;

                var due = TimeSpan.FromSeconds((double) bytesPlayed / format.AverageBytesPerSecond) - clock.Elapsed;

                if (due > TimeSpan.Zero)
                {
                    token.WaitHandle.WaitOne(due);
                }
            }
        }
        catch (Exception e)
        {
            exception = e;
        }

        // A Stop followed by a new Play may already have started another thread; only this thread's
        // own playback is marked stopped.
        using (_stateLock.EnterScope())
        {
            if (_playbackThread == Thread.CurrentThread)
            {
                _playbackState = PlaybackState.Stopped;
            }
        }

        PlaybackStopped?.Invoke(this, new StoppedEventArgs(exception));
        ended.TrySetResult();
    }
}
