namespace SQUtilities
{
    /// <summary>
    /// A point on a channel's sample clock: one tick a sample, so 20 * Fs ticks are 20 seconds.
    /// The difference of two times is their distance in samples.
    /// </summary>
    public struct SampleTime
    {
        public static readonly SampleTime Zero = new SampleTime(0);
        public static readonly SampleTime One = new SampleTime(1);

        private readonly long ticks;

        public SampleTime(long ticks)
        {
            this.ticks = ticks;
        }

        public static SampleTime operator +(SampleTime a, SampleTime b)
        {
            return new SampleTime(a.ticks + b.ticks);
        }
        public static long operator -(SampleTime a, SampleTime b)
        {
            return a.ticks - b.ticks;
        }
        public static bool operator <(SampleTime a, SampleTime b)
        {
            return a.ticks < b.ticks;
        }
        public static bool operator >(SampleTime a, SampleTime b)
        {
            return a.ticks > b.ticks;
        }
    }
}
