/*
 * Stand-in for NAudio's Windows sound devices, WaveInEvent and WaveOutEvent (NAudio.WinMM runs on
 * Windows only); compiled into the tests alone, over the served NAudio.Core, so that
 * SoftphoneSession runs there. A test gives each session a SoundCard of its own through
 * SoundCard.Current before the session starts, and the devices take it from the async flow that
 * makes them. The microphone raises DataAvailable every BufferMilliseconds with the card's signal
 * as 16-bit mono samples; the speaker reads its provider in real time and keeps what it read, as
 * 16-bit mono samples, on the card.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace NAudio.Wave;

/// <summary>One computer's sound as a test sees it: what its microphone hears and what its speaker played.</summary>
public sealed class SoundCard
{
    /// <summary>The card of the devices made in this async flow.</summary>
    public static readonly AsyncLocal<SoundCard?> Current = new();

    private readonly List<short> _played = new();

    /// <summary>The microphone's signal: the sample at an index counted from the start of recording.</summary>
    public Func<long, short> Microphone { get; init; } = _ => 0;

    /// <summary>The last samples the speaker played; fewer while it has not played as many.</summary>
    public short[] LastPlayed(int count)
    {
        lock (_played)
            return _played.GetRange(Math.Max(0, _played.Count - count), Math.Min(count, _played.Count)).ToArray();
    }

    internal void Keep(byte[] buffer, int bytes)
    {
        lock (_played)
        {
            for (var i = 0; i + 1 < bytes; i += 2)
                _played.Add(BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(i)));
        }
    }

    /// <summary>
    /// Runs step on a thread of its own with the samples due since the start, at the given rate,
    /// until cancelled; a late wake-up catches up, so the signal keeps its real-time pace.
    /// </summary>
    internal static CancellationTokenSource Clock(int sampleRate, int periodMilliseconds, Action<int> step)
    {
        var stop = new CancellationTokenSource();
        new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            long done = 0;
            while (!stop.IsCancellationRequested)
            {
                var due = (long)(clock.Elapsed.TotalSeconds * sampleRate) - done;
                if (due > 0)
                {
                    step((int)due);
                    done += due;
                }

                Thread.Sleep(periodMilliseconds);
            }
        }) { IsBackground = true }.Start();
        return stop;
    }
}

public sealed class WaveInEvent : IDisposable
{
    private readonly SoundCard _card = SoundCard.Current.Value ?? new SoundCard();
    private CancellationTokenSource? _recording;

    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        var bufferSamples = WaveFormat.SampleRate * BufferMilliseconds / 1000;
        long index = 0, pending = 0;
        _recording = SoundCard.Clock(WaveFormat.SampleRate, BufferMilliseconds, due =>
        {
            // Whole buffers only: what is not yet a buffer waits for the next tick.
            for (pending += due; pending >= bufferSamples; pending -= bufferSamples)
            {
                var buffer = new byte[bufferSamples * 2];
                for (var i = 0; i < bufferSamples; i++)
                    BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(i * 2), _card.Microphone(index++));
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
        });
    }

    public void StopRecording() => _recording?.Cancel();

    public void Dispose() => StopRecording();
}

public sealed class WaveOutEvent : IDisposable
{
    private readonly SoundCard _card = SoundCard.Current.Value ?? new SoundCard();
    private IWaveProvider? _provider;
    private CancellationTokenSource? _playing;

    /// <summary>Kept as set; what the speaker reads is kept on the card whatever the volume.</summary>
    public float Volume { get; set; } = 1f;

    public void Init(IWaveProvider provider) => _provider = provider;

    public void Play()
    {
        var provider = _provider ?? throw new InvalidOperationException("Init first.");
        var format = provider.WaveFormat;
        _playing = SoundCard.Clock(format.SampleRate, 10, due =>
        {
            var buffer = new byte[due * format.BlockAlign];
            _card.Keep(buffer, provider.Read(buffer, 0, buffer.Length));
        });
    }

    public void Stop() => _playing?.Cancel();

    public void Dispose() => Stop();
}
