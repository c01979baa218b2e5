/*
 * Limits throughput with a token bucket: each WaitAsync call charges its byte count and then
 * sleeps long enough to hold the average to BytesPerSecond.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Homesickness.Launcher.Patching
{
    // Токен-бакет: ограничение скорости в байтах в секунду.
    internal sealed class Throttle
    {
        private readonly object _gate = new object();
        private double _available;
        private DateTime _last = DateTime.UtcNow;

        public long BytesPerSecond { get; set; } // 0 = без лимита

        public async Task WaitAsync(int bytes, CancellationToken ct)
        {
            long limit = BytesPerSecond;
            if (limit <= 0)
                return;

            double wait;
            lock (_gate)
            {
                DateTime now = DateTime.UtcNow;
                // The refill is capped at one second's worth. With a limit of 1000 and an empty
                // bucket, 0.5 s gives 500; charging 1500 leaves −1000, so the caller waits 1 s.
                _available = Math.Min(limit, _available + (now - _last).TotalSeconds * limit);
                _last = now;
                _available -= bytes;
                wait = _available < 0 ? -_available / limit : 0;
            }

            // The charge is booked before sleeping, so concurrent callers queue up behind the
            // debt.
            if (wait > 0)
                await Task.Delay(TimeSpan.FromSeconds(wait), ct).ConfigureAwait(false);
        }
    }
}
