using System;

namespace SQUtilities
{
    public static class SQUtilities
    {
        /// <summary>
        /// Limits value to min..max. A NaN compares below every number, so it gives min.
        /// </summary>
        public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
            {
                return min;
            }
            if (value.CompareTo(max) > 0)
            {
                return max;
            }
            return value;
        }

        /// <summary>
        /// Characterises the first count samples: their raw min and max and the rms of the AC part
        /// (the samples less their mean). With variance set, first is the AC variance and second
        /// the DC level (the mean); otherwise first is the mean of the rectified AC part and second
        /// twice the AC standard deviation.
        /// </summary>
        public static void FastSignalCharacteristics(float[] data, int count, bool variance, out float first, out float second, out float min, out float max, out float acRms)
        {
            double sum = 0;
            min = float.MaxValue;
            max = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                sum += data[i];
                min = Math.Min(min, data[i]);
                max = Math.Max(max, data[i]);
            }
            double dc = sum / count;
            double acSquares = 0, acAbs = 0;
            for (int i = 0; i < count; i++)
            {
                acSquares += (data[i] - dc) * (data[i] - dc);
                acAbs += Math.Abs(data[i] - dc);
            }
            acRms = (float)Math.Sqrt(acSquares / count);
            first = (float)(variance ? acSquares / count : acAbs / count);
            second = (float)(variance ? dc : 2 * acRms);
        }
    }
}
