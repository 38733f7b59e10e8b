using System;

namespace TelleTo.Core
{
    /// <summary>Decides when a scan may start: the first slot comes after a delay from the start time,
    /// then one slot per interval.</summary>
    public sealed class ScanSchedule
    {
        private readonly TimeSpan _interval;

        public ScanSchedule(DateTime startUtc, TimeSpan firstDelay, TimeSpan interval)
        {
            // Must be positive because TryStart divides by its ticks.
            if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval));
            _interval = interval;
            NextAt = startUtc + firstDelay;
        }

        public DateTime NextAt { get; private set; }
        public TimeSpan Interval { get { return _interval; } }

        /// <summary>Once a slot is due, the schedule moves exactly one interval past the latest elapsed
        /// slot, so a busy scan never stacks. Skipped counts the elapsed slots that did not run a scan,
        /// including the current one when a scan is still running.</summary>
        public bool TryStart(DateTime nowUtc, bool running, out DateTime scheduledAt, out int skipped)
        {
            scheduledAt = default(DateTime);
            skipped = 0;
            if (nowUtc < NextAt) return false;
            // With NextAt 10:00, interval 5 min and now 10:12, steps is 2 and the slot is 10:10.
            // NextAt becomes 10:15 and skipped is 2, or 3 if a scan is running.
            long steps = (nowUtc - NextAt).Ticks / _interval.Ticks;
            DateTime at = NextAt + TimeSpan.FromTicks(steps * _interval.Ticks);
            NextAt = at + _interval;
            // Capped so a very long gap cannot overflow the int.
            skipped = (int)Math.Min(int.MaxValue, steps);
            if (running) { skipped++; return false; }
            scheduledAt = at;
            return true;
        }
    }
}
