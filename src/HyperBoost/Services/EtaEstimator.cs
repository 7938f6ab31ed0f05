using System.Diagnostics;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost.Services;

/// <summary>
/// Estimates the remaining time of a long operation from the bytes it reports over time.
/// </summary>
public sealed class EtaEstimator
{
    private const int MinSamples = 3;
    private static readonly TimeSpan SampleWindow = TimeSpan.FromSeconds(30);

    private readonly object _lock = new();
    private readonly Queue<(TimeSpan At, long Bytes)> _samples = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Forgets every sample, for a new operation.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _samples.Clear();
            _clock.Restart();
        }
    }

    /// <summary>Records how many bytes the operation has processed so far.</summary>
    public void ReportProgress(long bytesProcessed)
    {
        lock (_lock)
        {
            var now = _clock.Elapsed;
            _samples.Enqueue((now, bytesProcessed));
            while (_samples.Count > MinSamples && now - _samples.Peek().At > SampleWindow)
            {
                _samples.Dequeue();
            }
        }
    }

    /// <summary>Bytes per second over the recent samples; 0 until there are two of them.</summary>
    public double GetCurrentThroughputBytesPerSec()
    {
        lock (_lock)
        {
            if (_samples.Count < 2) return 0;
            var first = _samples.Peek();
            var last = _samples.Last();
            double seconds = (last.At - first.At).TotalSeconds;
            if (seconds <= 0) return 0;
            return Math.Max(0, (last.Bytes - first.Bytes) / seconds);
        }
    }

    /// <summary>Remaining time for <paramref name="totalBytes"/>, and whether it can be shown.</summary>
    public (TimeSpan? Remaining, EtaState State) GetEta(long processedBytes, long totalBytes)
    {
        if (totalBytes <= 0) return (null, EtaState.Unavailable);
        if (processedBytes >= totalBytes) return (TimeSpan.Zero, EtaState.Completed);

        int samples;
        lock (_lock)
        {
            samples = _samples.Count;
        }

        double rate = GetCurrentThroughputBytesPerSec();
        if (samples < MinSamples || rate <= 0) return (null, EtaState.Calculating);

        return (TimeSpan.FromSeconds((totalBytes - processedBytes) / rate), EtaState.Available);
    }
}
