/*
 * Splits a sample stream into windows of BUFFER_SIZE seconds and scores them for signal quality.
 * AppendValues walks the sample times it has not yet seen and passes each sample to Append. Once a
 * window is full, Append queues a pool work item. That work item runs CompleteCurrentBuffer, which
 * measures the window and either sets it aside as line noise or clipping or files it in an
 * ac_rms-sorted history. It then ages both lists and reruns KmeansCutoff, whose centres and counts
 * the public properties read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Analysis.SpectralMeasurements;
using NationalInstruments.Analysis.Dsp;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using SQUtilities;

namespace SQ
{
    public class MiteTra
    {
        // threshold for the share of spectrum energy in the line frequency band.  smaller values 
        // mean you are more likely to identify a buffer as line noise.
        public static double LINE_NOISE_MAX = 0.6;

        public static double BUFFER_SIZE = 0.125; // seconds

        public enum EBufferType { Signal, Baseline, LineNoise, Clipped, Indeterminate };

        /// <summary>
        /// Time of the next sample not yet taken in; AppendValues starts from here, so overlapping
        /// blocks add each time only once.
        /// </summary>
        SampleTime mCurrentTime = SampleTime.Zero;

        List<float> currentBuffer = new List<float>();
        /// <summary>
        /// Accepted windows, kept in ascending ac_rms order; KmeansCutoff relies on that order when
        /// it seeds its centres by position.
        /// </summary>
        List<SQBuffer> historyBuffers = new List<SQBuffer>();
        /// <summary>
        /// Windows set aside as line noise or clipping; they feed LineScore and are kept out of the
        /// clustering.
        /// </summary>
        List<SQBuffer> lineNoiseBuffers = new List<SQBuffer>();

        /// <summary>
        /// Centres and member counts from the latest KmeansCutoff run, rewritten at the end of each
        /// processed window.
        /// </summary>
        private float baseline, signal;

        private int baselineCount, signalCount;

        private double? RangeMax = null, RangeMin = null;

        public float SNR
        {
            get
            {
                // Five history windows are needed before any of these estimates is reported; with
                // fewer, each property gives 0.
                if( historyBuffers.Count < 5 ) return 0.0f;

                return signal / baseline;
            }
        }

        public float PercentSignalComplete
        {
            get
            {
                if( historyBuffers.Count < 5 ) return 0.0f;

                // Four signal windows count as complete: 3 gives 75, and 5 or more is clamped to
                // 100.
                return SQUtilities.SQUtilities.Clamp( 100f * signalCount / 4f, 0f, 100f );
            }
        }

        public float PercentBaselineComplete
        {
            get
            {
                if( historyBuffers.Count < 5 ) return 0.0f;

                return SQUtilities.SQUtilities.Clamp( 100f * baselineCount / 4f, 0f, 100f );
            }
        }

        public float NoiseBaseline
        {
            get
            {
                if( historyBuffers.Count < 5 ) return 0.0f;
                // A baseline is reported only when signal is at least 1.2 times it; the value is
                // the decay-weighted mean ac_rms of windows the last clustering tagged Baseline,
                // so older windows weigh less.
                if( SNR < 1.2 ) return 0.0f;
                var baseline_bufs = historyBuffers.Where( x => x.bufferType == EBufferType.Baseline );

                lock( this ) return (float)( baseline_bufs.Sum( x => x.ac_rms * x.decay ) / baseline_bufs.Sum( x => x.decay ) );
            }
        }

        public float LineScore
        {
            get
            {
                // Read under the instance lock, as a pool thread may be filing a chunk.
                lock( this )
                {
                    if( lineNoiseBuffers.Count == 0 ) return 0.0f;

                    double score = 0;

                    // Line-noise windows carry ratios above LINE_NOISE_MAX and at most 1, so at
                    // the default 0.6 this part lies above 6 and up to 10.
                    var lineNoises = lineNoiseBuffers.Where( x => x.bufferType == EBufferType.LineNoise );

                    if( lineNoises.Count() > 0 )
                        score += 10.0 * lineNoises.Sum( x => x.line_level * x.decay ) / lineNoises.Sum( x => x.decay );

                    // Each clipped window adds its decay weight, which shrinks by 0.7 on every
                    // pass, so fresh clipping lifts the score quickly and then fades.
                    score += lineNoiseBuffers.Where( x => x.bufferType == EBufferType.Clipped ).Sum( x => x.decay );

                    return (float)SQUtilities.SQUtilities.Clamp( score, 0.0, 10.0 );
                }
            }
        }

        public MiteTra()
        {
        }

        public bool AppendValues( float[] values, double Fs, double inRangeMax, double inRangeMin, SampleTime t1, SampleTime t2 )
        {
            // Blocks ending before the current time are ignored, and the range values are not
            // updated for them.
            if( t2 < mCurrentTime ) return false;

            RangeMax = inRangeMax;
            RangeMin = inRangeMin;

            if( values != null )
            {
                try
                {
                    bool rtrn = false;

                    // Example: mCurrentTime 100, t1 90, t2 110 reads values[10] through
                    // values[19].
                    for( SampleTime t = mCurrentTime; t < t2; t += SampleTime.One )
                    {
                        // Times before the block start have no sample in values.
                        if( t - t1 < 0 ) continue;
                        rtrn = Append( values[t - t1], Fs ) || rtrn;
                    }

                    // Returns true when at least one sample in the block filled a window.
                    mCurrentTime = t2;
                    return rtrn;
                }
                catch { }
            }
            // Reached on null values or on any exception in the loop; in both cases mCurrentTime
            // stays where it was.
            return false;
        }

        private bool Append( float p, double Fs )
        {
            lock( this ) currentBuffer.Add( p );

            // A chunk holds at least BUFFER_SIZE * Fs samples, for example 125 samples at 1 kHz:
            // those added until a work item copies and clears the buffer. Processing runs on the
            // thread pool under the instance lock, which also guards adding samples.
            if( currentBuffer.Count >= BUFFER_SIZE * Fs )
            {
                ThreadPool.QueueUserWorkItem( o =>
                {
                    lock( this )
                    {
                        CompleteCurrentBuffer( Fs );
                    }
                } );
                return true;
            }
            else return false;
        }

        /// <summary>
        /// One processed window: amplitude figures, time, type and a decay weight that each later
        /// pass multiplies down.
        /// </summary>
        private class SQBuffer
        {
            public const double LINE_AMPL_CUTOFF = 1e-14;

            public double decay;
            public double line_level;

            public float ac_rms;
            public float pkpk;

            public SampleTime timestamp;

            public EBufferType bufferType;

            public double fs;

            public SQBuffer( float[] data, float ac_rms, float pkpk, SampleTime timestamp, double fs )
            {
                this.ac_rms = ac_rms;
                this.pkpk = pkpk;
                this.timestamp = timestamp;

                this.fs = fs;

                this.bufferType = EBufferType.Indeterminate;

                double spectrumEnergy, noiseEnergy;

                double[] copy_data = new double[data.Length];

                for( int i = 0; i < data.Length; i++ )
                    copy_data[i] = data[i];

                CalculateHarmonics( copy_data, fs, out noiseEnergy, out spectrumEnergy );
                // Share of total spectrum power in the line band; it lies between 0 and 1 because
                // the band is part of the sum.
                this.line_level = noiseEnergy / spectrumEnergy;
                this.decay = 1;

                // Below the limit the ratio is zeroed, so only LineNoise windows keep a nonzero
                // line_level.
                if( line_level > LINE_NOISE_MAX )
                    bufferType = EBufferType.LineNoise;
                else
                    line_level = 0;
            }

            static private void CalculateHarmonics( double[] data, double Fs, out double noiseEnergy, out double spectrumEnergy )
            {
                var w = ScaledWindow.CreateHanningWindow();
                w.Apply( data );

                double df;
                double[] dblSpecMag = Measurements.AutoPowerSpectrum( data, 1.0 / Fs, out df );

                spectrumEnergy = dblSpecMag.Sum();

                noiseEnergy = 0;

                // Bins are mapped to frequency as if the spectrum spans 0 to Fs/2 over its length:
                // with 500 bins at Fs 1000, this sums bins 45 to 64.
                for( int i = (int)( dblSpecMag.Length * 45 / ( Fs / 2 ) ); i < dblSpecMag.Length * 65 / ( Fs / 2 ); i++ )
                {
                    noiseEnergy += dblSpecMag[i];
                }
            }
        }

        private void CompleteCurrentBuffer( double Fs )
        {
            float[] buff;

            lock( this )
            {
                // Several work items can be queued while the buffer stays over the threshold; the
                // first one clears it, and later ones find it short and return.
                if( currentBuffer.Count < BUFFER_SIZE * Fs ) return;

                buff = new float[currentBuffer.Count];
                currentBuffer.CopyTo( buff );
                currentBuffer.Clear();
            }

            float ac_rms, ac_var, dc, max, min;

            SQUtilities.SQUtilities.FastSignalCharacteristics( buff, buff.Length, true, out ac_var, out dc, out min, out max, out ac_rms );

            // A flat window, such as all zeros, is dropped without being stored.
            if( max == min ) return;

            bool clipped = false;

            // if the signal is within 1% of edges, we are probably clipping
            if( RangeMax != null && RangeMin != null )
            {
                // Example: range -10 to 10 with max 9.9 gives 0.1 / 20 = 0.005, so the window
                // counts as clipped.
                double? maxDist = Math.Abs( max - RangeMax.Value ) / (RangeMax - RangeMin);
                if( maxDist < 0.01 )
                    clipped = true;
                else
                {
                    double? minDist = Math.Abs( min - RangeMin.Value ) / ( RangeMax - RangeMin );

                    if( minDist < 0.01 )
                        clipped = true;
                }
            }

            // insert in the order of increasing AC rms power
            int i = 0;
            // Stops at the first entry louder than the new window, so equal ac_rms values go after
            // existing ones.
            for( i = 0; i < historyBuffers.Count; i++ )
            {
                if( historyBuffers[i].ac_rms > ac_rms )
                {
                    break;
                }
            }

            // The timestamp is mCurrentTime at the moment the work item runs, which AppendValues
            // may already have moved past this window.
            var newBuff = new SQBuffer( buff, ac_rms, max - min, mCurrentTime, Fs );

            if( newBuff.bufferType == EBufferType.LineNoise || clipped )
            {
                lineNoiseBuffers.Add( newBuff );
                // Clipping overrides the LineNoise label, so a window that is both counts only
                // toward the clipped part of LineScore.
                if( clipped ) newBuff.bufferType = EBufferType.Clipped;
            }
            else
                historyBuffers.Insert( i, newBuff );

            for( i = 0; i < historyBuffers.Count; i++ )
            {
                // Windows older than 20 * Fs sample steps leave the history; i-- keeps the index
                // on the entry that slid into the freed slot, and the remaining order is
                // unchanged.
                if( mCurrentTime - historyBuffers[i].timestamp > 20.0*Fs )
                {
                    historyBuffers.RemoveAt( i );
                    i--;
                }
                else
                {
                    // Slow decay for history: after 35 passes a window's weight is about 0.49.
                    historyBuffers[i].decay *= 0.98;
                }
            }

            for( i = 0; i < lineNoiseBuffers.Count; i++ )
            {
                if( mCurrentTime - lineNoiseBuffers[i].timestamp > 5.0 * Fs )
                {
                    lineNoiseBuffers.RemoveAt( i );
                    i--;
                }
                else
                {
                    // Faster decay for line-noise and clipped windows: weight 0.7 after one pass
                    // and about 0.17 after five.
                    lineNoiseBuffers[i].decay *= 0.7;
                }
            }

            this.KmeansCutoff( out this.baseline, out this.baselineCount, out this.signal, out this.signalCount );
        }

        public void Flush()
        {
            lock( this )
            {
                // The clustering fields are not reset here, but the properties report 0 until five
                // windows build up again.
                mCurrentTime = SampleTime.Zero;
                this.currentBuffer = new List<float>();
                this.historyBuffers = new List<SQBuffer>();
                this.lineNoiseBuffers = new List<SQBuffer>();
            }
        }

        /// <summary>
        /// One-dimensional k-means on ac_rms with baseline, mid and signal centres, seeded from the
        /// sorted history at positions 0, a quarter and a half; with 8 windows, those are indexes
        /// 0, 2 and 4.
        /// </summary>
        public void KmeansCutoff( out float outBaseline, out int baselineCount, out float outSignal, out int signalCount )
        {
            signalCount = baselineCount = 0;
            outBaseline = outSignal = 0;

            if( historyBuffers.Count < 3 ) return;

            float baseline = historyBuffers[0].ac_rms;
            float mid = historyBuffers[(int)( historyBuffers.Count * 0.25 )].ac_rms;
            float signal = historyBuffers[(int)( historyBuffers.Count * 0.5 )].ac_rms;

            for( int i = 0; i < 3; i++ )
            {
                // divide buffers into signal and baseline based on mean ac_rms
                var baseline_ac_rms = new ConcurrentBag<SQBuffer>();
                var signal_ac_rms = new ConcurrentBag<SQBuffer>();
                var mid_ac_rms = new ConcurrentBag<SQBuffer>();

                Parallel.ForEach( historyBuffers, x =>
                {
                    // A window joins a group only when it is strictly nearer that centre than both
                    // others; ties fall to the mid group and are tagged Indeterminate.
                    if( Math.Abs( x.ac_rms - baseline ) < Math.Abs( x.ac_rms - signal ) && Math.Abs( x.ac_rms - baseline ) < Math.Abs( x.ac_rms - mid ) )
                    {
                        x.bufferType = EBufferType.Baseline;
                        baseline_ac_rms.Add( x );
                    }
                    else if( Math.Abs( x.ac_rms - signal ) < Math.Abs( x.ac_rms - baseline ) && Math.Abs( x.ac_rms - signal ) < Math.Abs( x.ac_rms - mid ) )
                    {
                        x.bufferType = EBufferType.Signal;
                        signal_ac_rms.Add( x );
                    }
                    else
                    {
                        x.bufferType = EBufferType.Indeterminate;
                        mid_ac_rms.Add( x );
                    }
                } );

                // determine the weighted mean for the signal and baseline buffers
                if( baseline_ac_rms.Count > 0 ) baseline = (float)( baseline_ac_rms.Sum( x => x.ac_rms * x.decay ) / baseline_ac_rms.Sum( x => x.decay ) );
                if( signal_ac_rms.Count > 0 ) signal = (float)( signal_ac_rms.Sum( x => x.ac_rms * x.decay ) / signal_ac_rms.Sum( x => x.decay ) );
                if( mid_ac_rms.Count > 0 ) mid = (float)( mid_ac_rms.Sum( x => x.ac_rms * x.decay ) / mid_ac_rms.Sum( x => x.decay ) );

                // Counts and centres reflect the third pass only, and a centre with no members
                // keeps its previous value.
                baselineCount = baseline_ac_rms.Count;
                signalCount = signal_ac_rms.Count;

                outBaseline = baseline;
                outSignal = signal;
            }
        }
    }
}
