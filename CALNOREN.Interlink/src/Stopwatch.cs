/*
 * Measures elapsed time with Environment.TickCount in milliseconds, using Start, Stop and Reset on
 * two stored ticks. Elapsed is zero before any start, the running time while started, and the
 * fixed start-to-stop span once stopped; the tick and millisecond properties both derive from it.
 * A zero tick means "not set", so Reset returns the watch to its initial state.
 */
using System;

namespace CALNOREN.Interlink
{
    internal sealed class Stopwatch
    {
        private int startTickCount;
        private int endTickCount;

        public Stopwatch()
        {

        }

        public bool IsRunning { get; private set; }

        public long ElapsedMilliseconds
        {
            get
            {
                // Elapsed is built from whole milliseconds, so this division leaves no remainder:
                // 2500 ms is 25,000,000 ticks, which gives 2500.
                return (this.ElapsedTicks / TimeSpan.TicksPerMillisecond);
            }
        }

        public long ElapsedTicks
        {
            get
            {
                return this.Elapsed.Ticks;
            }
        }

        public TimeSpan Elapsed
        {
            get
            {
                if (startTickCount == 0) return TimeSpan.Zero;
                // No stop tick is recorded while running, so the span is measured up to the
                // current tick.
                if (endTickCount == 0) return TimeSpan.FromMilliseconds(Environment.TickCount - startTickCount);
                return TimeSpan.FromMilliseconds(endTickCount - startTickCount);
            }
        }

        public static Stopwatch StartNew()
        {
            var watch = new Stopwatch();
            watch.Start();
            return watch;
        }

        public void Reset()
        {
            this.startTickCount = 0;
            this.endTickCount = 0;
            this.IsRunning = false;
        }

        public void Start()
        {
            if (this.IsRunning) return;
            this.IsRunning = true;
            if (this.startTickCount > 0 && this.endTickCount > 0)
            {
                // Resuming after a stop shifts the start forward by the paused interval, so the
                // pause is not counted. Example: start 1000, stop 3000, resume 5000 gives a start
                // of 3000. The stop tick is cleared so Elapsed reads the current tick again.
                this.startTickCount += (Environment.TickCount - this.endTickCount);
                this.endTickCount = 0;
                return;
            }
            this.startTickCount = Environment.TickCount;
        }

        public void Stop()
        {
            if (this.IsRunning)
            {
                this.endTickCount = Environment.TickCount;
                this.IsRunning = false;
            }
        }

    }
}
