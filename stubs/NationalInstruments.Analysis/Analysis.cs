// Stand-in for the NationalInstruments.Analysis library, which no package registry serves: only
// the members that this project calls, with the numerical work handed on to MathNet.Numerics.
using System.Linq;
using System.Numerics;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace NationalInstruments.Analysis.Math
{
    public static class Statistics
    {
        public static double Mean(double[] data)
        {
            return MathNet.Numerics.Statistics.ArrayStatistics.Mean(data);
        }
    }
}

namespace NationalInstruments.Analysis.Dsp
{
    /// <summary>
    /// A window divided by its coherent gain, so that a windowed tone keeps its amplitude.
    /// </summary>
    public class ScaledWindow
    {
        public static ScaledWindow CreateHanningWindow()
        {
            return new ScaledWindow();
        }

        /// <summary>
        /// Windows data in place.
        /// </summary>
        public void Apply(double[] data)
        {
            double[] window = Window.HannPeriodic(data.Length);
            double gain = window.Average();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] *= window[i] / gain;
            }
        }
    }
}

namespace NationalInstruments.Analysis.SpectralMeasurements
{
    public static class Measurements
    {
        /// <summary>
        /// Single-sided power spectrum of signal sampled every dt seconds: n / 2 bins for n
        /// samples, bin i at frequency i * df, with df = 1 / (n * dt).
        /// </summary>
        public static double[] AutoPowerSpectrum(double[] signal, double dt, out double df)
        {
            int n = signal.Length;
            Complex[] transform = signal.Select(x => new Complex(x / n, 0)).ToArray();
            Fourier.Forward(transform, FourierOptions.NoScaling);
            df = 1.0 / (n * dt);
            double[] power = new double[n / 2];
            for (int i = 0; i < power.Length; i++)
            {
                power[i] = (i == 0 ? 1 : 2) * transform[i].MagnitudeSquared();
            }
            return power;
        }
    }
}
