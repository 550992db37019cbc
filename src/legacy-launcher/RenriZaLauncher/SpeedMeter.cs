/*
 * Averages the bytes reported by concurrent callers over a sliding five-second window. Add stamps
 * each chunk with the Stopwatch time and keeps a running sum. Trim drops samples older than the
 * window, and BytesPerSecond divides what remains by the window length. One lock guards both the
 * queue and the sum.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DorlaRex
{
    /// <summary>The transfer rate over the last few seconds, fed from several downloads at once.</summary>
    sealed class SpeedMeter
    {
        private static readonly long WindowTicks = Stopwatch.Frequency * 5L;
        private readonly object _lock = new object();
        private readonly Queue<KeyValuePair<long, long>> _samples = new Queue<KeyValuePair<long, long>>();
        private readonly long _started = Stopwatch.GetTimestamp();
        /// <summary>
        /// Always equals the sum of the bytes in _samples, so the rate needs no rescan.
        /// </summary>
        private long _windowBytes;

        public void Add(long bytes)
        {
            lock (_lock)
            {
                long now = Stopwatch.GetTimestamp();
                _samples.Enqueue(new KeyValuePair<long, long>(now, bytes));
                _windowBytes += bytes;
                // Trimming on each Add keeps the queue bounded to about five seconds of samples.
                Trim(now);
            }
        }

        public double BytesPerSecond
        {
            get
            {
                lock (_lock)
                {
                    long now = Stopwatch.GetTimestamp();
                    Trim(now);
                    // Until five seconds have passed, this divides by the elapsed time, with a
                    // floor of 0.5 s. For example, 1 MB after 0.2 s reports 2 MB/s rather than 5
                    // MB/s.
                    double seconds = Math.Max(0.5, (double)Math.Min(now - _started, WindowTicks) / Stopwatch.Frequency);
                    return Math.Max(0.0, _windowBytes / seconds);
                }
            }
        }

        private void Trim(long now)
        {
            while (_samples.Count > 0 && now - _samples.Peek().Key > WindowTicks)
                _windowBytes -= _samples.Dequeue().Value;
        }
    }
}
