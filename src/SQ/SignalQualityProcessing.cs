/*
 * Keeps one signal-quality tracker per input channel and reports per-channel scores against fixed
 * thresholds. AppendSamples finds or creates the channel's tracker and hands it the block. The
 * tracker collects samples into windows of BUFFER_SIZE seconds, and each full window is copied and
 * analysed on the thread pool. Analysis measures amplitude, clipping against the channel range and
 * spectral content, and sorts the window into baseline, signal, motion-artifact, line-noise or
 * clipped lists. It then ages those lists and recomputes decay-weighted estimates, and the score
 * fields are rewritten at the end of each completed window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Analysis.Math;
using NationalInstruments.Analysis.SpectralMeasurements;
using NationalInstruments.Analysis.Dsp;
using SQUtilities;
namespace SQ
{
    public class SignalQualityProcessing
    {
        /// <summary>
        /// Trackers keyed by the channel's aibc_chan object; AppendSamples adds entries, and Flush
        /// resets them without removing any.
        /// </summary>
        public Dictionary<object, MiteTra> mData = new Dictionary<object, MiteTra>();
        public void AppendSamples(SQ_AnalogInputBlockChannel chan,float[] p, SampleTime t1, SampleTime t2)
        {
            MiteTra processor;
            lock (this)
            {
                // The lock only guards creation and lookup of the per-channel processor; its own
                // AppendSamples runs outside it.
                if (!mData.ContainsKey(chan.aibc_chan))
                {
                    mData.Add(chan.aibc_chan, new MiteTra(chan));
                }
                processor = this.mData[chan.aibc_chan];
            }
            processor.AppendSamples(p, t1, t2);
        }
        public float LineScore(object chan)
        {
            // Each query returns 0 for a channel that has not received samples yet.
            if (mData.ContainsKey(chan))
            {
                return mData[chan].LineScore;
            }
            return 0;
        }
        public bool HasLineScore(object chan)
        {
            // True when the channel's line score, which runs 0 to 10, exceeds LineNoiseThreshold,
            // 4 by default.
            return mData.ContainsKey(chan) && mData[chan].LineScore > LineNoiseThreshold;
        }
        public float ClippingScore(object chan)
        {
            if (mData.ContainsKey(chan))
            {
                return mData[chan].ClippingScore;
            }
            return 0;
        }

        public bool HasClipping(object chan)
        {
            // Scores run 0 to 10 as 100 times the summed clipped decay, so one clipped window
            // keeps this true through its 17th pass (0.7^17 is about 0.0023) unless it ages out
            // first.
            return mData.ContainsKey(chan) && mData[chan].ClippingScore > ClippingThreshold;
        }
        public float MotionArtifactScore(object chan)
        {
            if (mData.ContainsKey(chan))
            {
                return mData[chan].MotionArtifactScore;
            }
            return 0;
        }

        public bool HasMotionArtifact(object chan)
        {
            // Needs more than five motion windows on record before the score can be nonzero.
            return mData.ContainsKey(chan) && mData[chan].MotionArtifactScore > MotionArtifactThreshold;
        }
       

        public float PercentSignalComplete(object chan)
        {
            if (mData.ContainsKey(chan))
            {
                return mData[chan].PercentSignalComplete;
            }
            return 0;
        }
        public float PercentHistoryComplete(object chan)
        {
            if (mData.ContainsKey(chan))
            {
                // PercentHistoryComplete is a stage code from 0 to 3 rather than a percentage.
                return mData[chan].PercentHistoryComplete;
            }
            return 0;
        }
        public float PercentBaselineComplete(object chan)
        {
            if (mData.ContainsKey(chan))
            {
                return mData[chan].PercentBaselineComplete;
            }
            return 0;
        }
        public float SNR(object chan)
        {
            if (mData.ContainsKey(chan))
            {
                return mData[chan].SNR;
            }
            return 0;
        }

        public float NoiseBaseline(object chan)
        {
            if (mData.ContainsKey(chan))
            {
               
                return mData[chan].NoiseBaseline;
            }
            return 0;
        }

        /// <summary>
        /// Static thresholds apply to every channel at once; changing one affects all trackers.
        /// </summary>
        public static float ClippingThreshold = 0.2f;
        public static float MotionArtifactThreshold = 0.2f;
        public static float NoiseBaselineThreshold = 0.00002f;
        public static float LineNoiseThreshold = 4f;


        public void Flush()
        {
            // Each tracker is reset in place, so later blocks for the same channel reuse it.
            foreach (KeyValuePair<object, MiteTra> item in mData)
            {
                item.Value.Flush();
            }
        }




        /// <summary>
        /// Channel description supplied by callers: input range for clipping checks, the sample
        /// rate that sizes windows, the dictionary key and a text description that analysis
        /// searches for trigno.
        /// </summary>
        public class SQ_AnalogInputBlockChannel
        {
            public double RangeMin;
            public double RangeMax;
            public double PerChannelSampleRate;
            public object aibc_chan;
            public string chan_desc;
        }

        /// <summary>
        /// Signal Quality 
        /// </summary>
        public class MiteTra
        {
            /// <summary>
            /// A window is LineNoise when more than 40% of its spectrum power lies in 45 to 65 Hz,
            /// or, on trigno channels, more than 50% lies near multiples of 75 Hz.
            /// </summary>
            public static double LINE_NOISE_MAX = 0.4;
            public static double LINE_NOISE_TRIGNO_MAX = 0.5;
            public static double BUFFER_SIZE = .125;
            /// <summary>
            /// Static, so one lock serialises sample buffering across all trackers of all channels;
            /// it guards currentBuffer while analysis runs under each tracker's own lock.
            /// </summary>
            private static object _syncLock = new object();

            /// <summary>
            /// Time of the next sample not yet taken in; the append methods start from it, so
            /// overlapping blocks add each time only once.
            /// </summary>
            public SampleTime mCurrentTime = SampleTime.Zero;


            public List<float> currentBuffer = new List<float>();

            public enum EBufferType
            {
                Signal = 0,
                Baseline = 1,
                LineNoise = 2,
                Clipped = 3,
                MotionArtifact = 4,
                Indeterminate = 5

            }
            public class SQBuffer
            {
                public const double LINE_AMPL_CUTOFF = 1e-14;
                public double decay;
                public double line_level;
                public double line_level_Trigno;
                public double line_level_tot;
                public float ac_rms;
                public float pkpk;
                public SampleTime timestamp;
                public EBufferType bufferType;
                public double fs;
                public double spectrumPeakLoc;
                public double spectrumMedLoc;
                /// <summary>
                /// Builds one analysed window: copies the samples to double, derives line-noise
                /// ratios and spectral peak and median frequencies, and starts with weight 1. It is
                /// labelled LineNoise only when the 45 to 65 Hz ratio, or on a trigno channel the
                /// 75 Hz multiples ratio, exceeds its limit; otherwise the caller classifies it.
                /// </summary>
                public SQBuffer(float[] data, float ac_rms, float pkpk, SampleTime timestamp, double fs,bool isTrigno)
                {
                    this.ac_rms = ac_rms;
                    this.pkpk = pkpk;
                    this.timestamp = timestamp;
                    this.fs = fs;
                    bufferType = EBufferType.Indeterminate;
                    double[] buffer = new double[data.Length];
                    for (int i = 0; i < data.Length; i++) buffer[i] = data[i];
                    CalculateHarmonicsCharacteristics(buffer, fs, out line_level, out line_level_Trigno, out line_level_tot, out spectrumPeakLoc, out spectrumMedLoc,isTrigno);
                    decay = 1.0;
                    if (line_level > LINE_NOISE_MAX || (isTrigno && line_level_Trigno > LINE_NOISE_TRIGNO_MAX))
                    {
                        bufferType = EBufferType.LineNoise;

                    }
                }               



                /// <summary>
                /// Works on a mean-removed, Hanning-windowed copy and its power spectrum with bin
                /// width dfreq. Returns the 45 to 65 Hz power share and the share within 5 Hz of
                /// each 75 Hz multiple up to 900 Hz. It also returns the larger of the two on
                /// trigno channels, and the frequencies of the largest bin and of the half-power
                /// point.
                /// </summary>
                public static void CalculateHarmonicsCharacteristics(double[] data, double Fs, out double line_level, out double line_level_Trigno, out double line_level_tot, out double spectrumPeak, out double spectrumMed, bool isTrigno)
                {
                    double mean = NationalInstruments.Analysis.Math.Statistics.Mean(data);
                    double[] subtractMean = new double[data.Count()];
                    // Removing the mean keeps the constant offset out of the spectrum, so peak and
                    // median follow the fluctuating part.
                    for (int i = 0; i < data.Count(); i++) subtractMean[i] = data[i] - mean;
                    ScaledWindow window = ScaledWindow.CreateHanningWindow();
                    window.Apply(subtractMean);
                    double[] spectrum = NationalInstruments.Analysis.SpectralMeasurements.Measurements.AutoPowerSpectrum(subtractMean, 1.0 / Fs, out double dfreq);
                    double specSum;
                    specSum = spectrum.Sum();

                    double line_60Hz = 0.0;
                    //from 45 Hz to 65 Hz in FFT bin space
                    for (int i = (int)Math.Round(45 / dfreq); i < Math.Round(65 / dfreq); i++)
                    {
                        // Example: with dfreq 8 Hz the band runs from bin round(5.625) = 6 up to,
                        // but not including, round(8.125) = 8, so bins 6 and 7.
                        line_60Hz += spectrum[i];
                    }

                    //power of line level
                    line_level = line_60Hz / specSum;


                    double line_75Hz_multiples = 0.0;
                    // Twelve bands, each 10 Hz wide, centred on 75, 150 and so on up to 900 Hz;
                    // indices at or past the last bin are skipped, so high bands stay inside the
                    // array. With dfreq 8, the 75 Hz band is bin 9 alone.
                    for (int line = 1; line < 13; line++)
                    {
                        int cutoff = 75 * line;
                        for (int i = (int)Math.Round((cutoff - 5) / dfreq); i < Math.Round((cutoff + 5) / dfreq); i++)
                        {
                            if (i < (spectrum.Length - 1))
                            {
                                line_75Hz_multiples += spectrum[i];
                            }

                        }
                    }
                    line_level_Trigno = line_75Hz_multiples / specSum;
                    if (isTrigno)
                    {
                        // On trigno channels the larger of the two line measures is what LineScore
                        // later uses for LineNoise windows.
                        line_level_tot = Math.Max(line_level_Trigno, line_level);
                    }
                    else
                    {
                        line_level_tot = line_level;
                    }
                    // When line noise dominates, its power leaves the total, so the half-power
                    // point is found among the bins the loop below still visits.
                    if ((line_60Hz / specSum) > LINE_NOISE_MAX)
                    {
                        specSum -= line_60Hz;
                    }

                    double peakVal;
                    double medVal;
                    double halfPower;

                    peakVal = 0.0;
                    medVal = 0.0;
                    halfPower = specSum / 2;
                    spectrumPeak = 0;
                    spectrumMed = 0;
                    for (int i = 0; i < spectrum.Length; i++)
                    {
                        double tval = spectrum[i];
                        // Line-band bins are passed over for both peak and median only in that
                        // same case, since line_level keeps the ratio to the full total.
                        if (i >= (int)Math.Round(45 / dfreq) && i < (int)Math.Round(65 / dfreq) && line_level > LINE_NOISE_MAX)
                        {

                        }
                        else
                        {
                            // Using >= lets a later bin with equal power take the peak, so ties
                            // resolve to the higher frequency.
                            if (tval >= peakVal)
                            {
                                peakVal = tval;
                                spectrumPeak = dfreq * i;
                            }
                            // The median frequency is the first bin at which the cumulative power
                            // exceeds half the total; it stops advancing once medVal passes halfPower.
                            if (medVal <= halfPower)
                            {
                                medVal += tval;
                                spectrumMed = dfreq * i;
                            }
                        }


                    }
                }



            }




            /// <summary>
            /// Baseline and signal windows in arrival order; the same objects also sit in
            /// baselineBuffers or signalBuffers, so decay applied here reaches those lists too.
            /// </summary>
            public List<SQBuffer> historyBuffers = new List<SQBuffer>();
            /// <summary>
            /// The last 40 windows of each kind; their decay-weighted means are the estimates
            /// SignalBaseline compares new windows against.
            /// </summary>
            public List<SQBuffer> signalBuffers = new List<SQBuffer>();
            public List<SQBuffer> baselineBuffers = new List<SQBuffer>();
            /// <summary>
            /// Line-noise and clipped windows, kept for 5 * Fs sample steps and kept out of the
            /// other lists.
            /// </summary>
            public List<SQBuffer> lineNoiseBuffers = new List<SQBuffer>();
            public List<SQBuffer> motionArtifactBuffers = new List<SQBuffer>();


            /// <summary>
            /// Running estimates copied from EstimatesUpdate; each group keeps its last values
            /// while its list is empty, because they are copied only for a nonzero count.
            /// </summary>
            public float baseline_acrms = 0.0f;
            public float baseline_peakFreq = 0.0f;
            public float baseline_medFreq = 0.0f;
        


            public float signal_acrms = 0.0f;
            public float signal_peakFreq = 0.0f;
            public float signal_medFreq = 0.0f;


            public float history_acrms = 0.0f;

            public float motion_peakFreq = 0.0f;
            public float motion_medFreq = 0.0f;

            public int baselineCount = 0;
            public int signalCount = 0;
            public int motionCount = 0;
            public int historyCount = 0;


            public float NoiseBaseline
            {
                get
                {
                    return baseline_acrms;
                }
            }



            /// <summary>
            /// Published scores, rewritten at the end of each completed window and read by
            /// SignalQualityProcessing without taking a lock.
            /// </summary>
            public float SNR = 0;
            public float PercentSignalComplete = 0;
            public float PercentBaselineComplete = 0;
            public float PercentHistoryComplete = 0;
            public float LineScore = 0;
            public float ClippingScore = 0;
            public float MotionArtifactScore = 0;
            public double? RangeMax = null;
            public double? RangeMin = null;


            public double Fs;

            public SQ_AnalogInputBlockChannel mChannel;
            /// <summary>
            /// Rate and range are taken from the channel once; only AppendValues refreshes the
            /// range later.
            /// </summary>
            public MiteTra(SQ_AnalogInputBlockChannel chan)
            {
                mChannel = chan;
                Fs = chan.PerChannelSampleRate;
                RangeMax = chan.RangeMax;
                RangeMin = chan.RangeMin;
            }
            

            public bool AppendSamples(float[] values, SampleTime t1, SampleTime t2)
            {
                // Times before t1 are skipped, and times from mCurrentTime up to t2 are added
                // once; null values or an exception leave mCurrentTime unchanged and return false.
                if (t2 < mCurrentTime)
                    return false;
                if (values != null)
                {
                    try
                    {

                        bool finalRes = false;
                        for (SampleTime t = mCurrentTime; t < t2; t += SampleTime.One)
                        {
                            if (t - t1 >= 0)
                            {
                                finalRes = Append(values[t - t1], Fs) || finalRes;
                            }
                        }
                        // Returns true when any sample in the block queued a window.
                        mCurrentTime = t2;
                        return finalRes;
                    }
                    catch
                    {

                    }
                }
                return false;


            }

            /// <summary>
            /// Same walk as AppendSamples, but refreshes the clipping range from chan and sizes
            /// windows with chan's rate instead of the stored Fs.
            /// </summary>
            public bool AppendValues(float[] values, SQ_AnalogInputBlockChannel chan, SampleTime t1, SampleTime t2)
            {
                if (t2 < mCurrentTime)
                    return false;
                RangeMax = chan.RangeMax;
                RangeMin = chan.RangeMin;
                if (values != null)
                {
                    try
                    {
                        bool finalRes = false;
                        for (SampleTime t = mCurrentTime; t < t2; t += SampleTime.One)
                        {
                            if (t - t1 >= 0)
                            {
                                finalRes = Append(values[t - t1], chan.PerChannelSampleRate) || finalRes;
                            }

                        }
                        mCurrentTime = t2;
                        return finalRes;
                    }
                    catch
                    {

                    }
                }
                return false;
            }

            public bool Append(float p,double Fs)
            {
                

                lock (_syncLock)
                {
                    currentBuffer.Add(p);
                }

                // The size check runs outside the lock; at Fs 1000 a window is 125 samples.
                if (currentBuffer.Count >= (BUFFER_SIZE * Fs))
                {
                    // The window is copied and the shared buffer cleared under the lock used for
                    // adding samples, so analysis works on a fixed snapshot while new samples start
                    // the next window.
                    List<float> buffCopy;
                    lock (_syncLock)
                    {
                        buffCopy = currentBuffer.ToList();
                        currentBuffer.Clear();
                    }
                    // Analysis holds this tracker's lock, so one channel's windows are processed
                    // one at a time, in whatever order the pool runs them.
                    ThreadPool.QueueUserWorkItem(o =>
                   {
                       lock (this)
                       {
                           CompleteCurrentBuffer(Fs, buffCopy);
                       }
                   });



                    return true;
                }
                return false;

            }
            public void CompleteCurrentBuffer(double Fs,List<float> list)
            {
                float[] buffer;
                lock (this)
                {
                    
                    if (list.Count == 0)
                        return;

                    buffer = new float[list.Count];
                    list.CopyTo(buffer);
                }
                float data_acrms;
                float data_acmean;
                float data_ac2std;
                float data_min;
                float data_max;
                SQUtilities.SQUtilities.FastSignalCharacteristics(buffer, buffer.Length, false, out data_acmean, out data_ac2std, out data_min, out data_max, out data_acrms);
                if (data_max == data_min)
                {
                    return;
                }
                // A near-silent window, with ac rms at or below 5e-7, resets the whole tracker
                // through Flush; Flush re-enters the lock already held, which a C# lock allows.
                if (data_acrms <= 0.0000005)
                {

                    Flush();
                    return;
                }
                else
                {
                    bool isClippedBuffer = false;
                    if (RangeMax != null && RangeMin != null)
                    {
                        // Both edges are checked. Example: range -5 to 5 with min -4.95 gives 0.05
                        // / 10 = 0.005, under 1%, so the window is clipped.
                        double maxDist = Math.Abs(data_max - RangeMax.Value) / (RangeMax.Value - RangeMin.Value);
                        if (maxDist < 0.01)
                        {
                            isClippedBuffer = true;
                        }
                        double minDist = Math.Abs(data_min - RangeMin.Value) / (RangeMax.Value - RangeMin.Value);
                        if (minDist < 0.01)
                        {
                            isClippedBuffer = true;
                        }
                    }
                    

                    // The ordinal, case-sensitive match on the description decides whether the 75
                    // Hz test also applies.
                    bool isTrigno = mChannel.chan_desc.Contains("trigno");
                    // The window is stamped with mCurrentTime at the moment the work item runs,
                    // and list ageing below measures against that same clock.
                    SQBuffer kmBuffer = new SQBuffer(buffer, data_acrms, data_max - data_min, mCurrentTime, Fs, isTrigno);
                    if (kmBuffer.bufferType == EBufferType.LineNoise || isClippedBuffer)
                    {
                        // Clipping overrides the LineNoise label, so such a window adds to
                        // ClippingScore and not to the line-noise part of LineScore.
                        if (isClippedBuffer)
                        {
                            kmBuffer.bufferType = EBufferType.Clipped;
                        }
                        lineNoiseBuffers.Add(kmBuffer);
                    }
                    else
                    {
                        // The new window is judged only against estimates from earlier windows; it
                        // affects them once EstimatesUpdate runs below.
                        int signalDecision = SignalBaseline(kmBuffer.line_level, kmBuffer.spectrumPeakLoc, kmBuffer.spectrumMedLoc, data_acrms, baseline_acrms, signal_acrms, baseline_peakFreq, signal_peakFreq, motion_peakFreq, baseline_medFreq, signal_medFreq, motion_medFreq, this.baselineCount, this.signalCount, this.motionCount);
                        if (signalDecision == 0)
                        {
                            kmBuffer.bufferType = EBufferType.Baseline;
                            // Older baseline windows lose weight before the new one joins at
                            // weight 1; with the history pass below, a baseline window at 0.7
                            // drops to 0.343 when the next baseline window arrives.
                            foreach (SQBuffer item in baselineBuffers)
                            {
                                item.decay *= 0.7;
                            }
                            baselineBuffers.Add(kmBuffer);
                            historyBuffers.Add(kmBuffer);
                        }
                        else if (signalDecision == 1)
                        {
                            kmBuffer.bufferType = EBufferType.Signal;
                            foreach (SQBuffer item in signalBuffers)
                            {
                                item.decay *= 0.7;
                            }

                            signalBuffers.Add(kmBuffer);
                            historyBuffers.Add(kmBuffer);
                        }
                        else if (signalDecision == 2)
                        {
                            kmBuffer.bufferType = EBufferType.MotionArtifact;
                            motionArtifactBuffers.Add(kmBuffer);
                        }
                        else
                        {
                            kmBuffer.bufferType = EBufferType.Indeterminate;
                        }

                        // Caps each list at 40 by dropping the oldest entry, matching the 40 used
                        // for the completion percentages.
                        if (baselineBuffers.Count > 40)
                        {
                            baselineBuffers.RemoveAt(0);
                        }
                        if (signalBuffers.Count > 40)
                        {
                            signalBuffers.RemoveAt(0);
                        }
                    }
                   
                    // Walks backward so RemoveAt does not shift unvisited entries. After 5 * Fs
                    // sample steps a window leaves history only and stays in baselineBuffers or
                    // signalBuffers until the cap removes it. The new window also gets this 0.7,
                    // so it enters the estimates at weight 0.7.
                    for (int i = historyBuffers.Count - 1; i >= 0; i--)
                    {
                        if ((mCurrentTime - historyBuffers[i].timestamp) > 5 * Fs)
                        {
                            historyBuffers.RemoveAt(i);
                        }
                        else
                        {
                            historyBuffers[i].decay *= 0.7;
                        }
                    }
                    for (int i = lineNoiseBuffers.Count - 1; i >= 0; i--)
                    {
                        if ((mCurrentTime - lineNoiseBuffers[i].timestamp) > 5 * Fs)
                        {
                            lineNoiseBuffers.RemoveAt(i);
                        }
                        else
                        {
                            lineNoiseBuffers[i].decay *= 0.7;
                        }
                    }
                    for (int i = motionArtifactBuffers.Count - 1; i >= 0; i--)
                    {
                        if ((mCurrentTime - motionArtifactBuffers[i].timestamp) > 5 * Fs)
                        {
                            motionArtifactBuffers.RemoveAt(i);
                        }
                        else
                        {
                            motionArtifactBuffers[i].decay *= 0.7;
                        }
                    }



                    int signalCount;
                    int baselineCount;
                    int motionCount;
                    int historyCount;
                    float baselineRes;
                    float signalRes;
                    float historyRes;
                    float baseline_peakFreq_res;
                    float signal_peakFreq_res;
                    float motion_peakFreq_res;
                    float baseline_medFreq_res;
                    float signal_medFreq_res;
                    float motion_medFreq_res;
                    // Recomputes decay-weighted means and counts from the lists as they stand
                    // after ageing.
                    EstimatesUpdate(out baselineRes, out signalRes, out historyRes, out  baseline_peakFreq_res, out signal_peakFreq_res, out motion_peakFreq_res, out  baseline_medFreq_res, out signal_medFreq_res, out motion_medFreq_res, out baselineCount, out signalCount, out motionCount, out historyCount);

                    this.baselineCount = baselineCount;
                    this.signalCount = signalCount;
                    this.historyCount = historyCount;
                    this.motionCount = motionCount;

                    if (baselineCount > 0)
                    {
                        baseline_acrms = baselineRes;
                        
                        baseline_peakFreq = baseline_peakFreq_res;
                        baseline_medFreq = baseline_medFreq_res;
                    }
                    if (signalCount > 0)
                    {
                        signal_acrms = signalRes;
                       
                        signal_peakFreq = signal_peakFreq_res;
                        signal_medFreq = signal_medFreq_res;
                    }
                    if (historyCount > 0)
                    {
                        history_acrms = historyRes;
                    }
                    if (motionCount > 0)
                    {
                       
                        motion_peakFreq = motion_peakFreq_res;
                        motion_medFreq = motion_medFreq_res;
                    }

                    

                    // SNR compares the mean over all history windows, baseline and signal
                    // together, with the baseline mean: 0.3 against 0.1 gives 3.
                    if (baselineCount == 0)
                    {
                        SNR = 0;
                    }
                    else
                    {
                        SNR = history_acrms / baseline_acrms;
                    }
                    if (signalCount == 0)
                    {
                        PercentSignalComplete = 0;
                    }
                    else
                    {
                        // Forty signal windows count as complete: 20 gives 50, and the 40-entry
                        // cap keeps the value from going past 100.
                        PercentSignalComplete = SQUtilities.SQUtilities.Clamp<float>(100.0f * signalCount / 40.0f, 0.0f, 100.0f) ;
                    }
                    if (baselineCount == 0)
                    {
                        PercentBaselineComplete = 0;
                    }
                    else
                    {
                        PercentBaselineComplete = SQUtilities.SQUtilities.Clamp<float>(100.0f * baselineCount /  40.0f, 0.0f, 100.0f);
                    }
                    // Stage code: 0 with fewer than five history windows, 1 while fewer than five
                    // are tagged Signal, 2 while fewer than five are tagged Baseline, and 3 once
                    // both have five.
                    if (historyCount >= 5)
                    {
                        if (historyBuffers.Where(x => x.bufferType == EBufferType.Signal).Count() < 5)
                        {
                            PercentHistoryComplete = 1;
                        }
                        else if (historyBuffers.Where(x => x.bufferType == EBufferType.Baseline).Count() < 5)
                        {
                            PercentHistoryComplete = 2;
                        }
                        else
                        {
                            PercentHistoryComplete = 3;
                        }
                    }
                    else
                    {
                        PercentHistoryComplete = 0;
                    }



                    double line_level_buffer = 0;
                    // Ten times the decay-weighted mean line share, using line_level for history
                    // windows and line_level_tot for LineNoise entries; clipped entries are left
                    // out. Example: history only, with every line_level 0.1, gives 1.
                    if (!(historyBuffers.Count == 0 && lineNoiseBuffers.Count == 0))
                    {
                        if (lineNoiseBuffers.Count == 0)
                        {
                            line_level_buffer = 10.0 * historyBuffers.Sum(x => x.line_level * x.decay) / historyBuffers.Sum(x => x.decay);
                        }
                        else if (historyBuffers.Count == 0)
                        {
                            line_level_buffer = 10.0 * lineNoiseBuffers.Where(x => x.bufferType == EBufferType.LineNoise).Sum(x => x.line_level_tot * x.decay) / lineNoiseBuffers.Where(x => x.bufferType == EBufferType.LineNoise).Sum(x => x.decay);
                        }
                        else
                        {
                            line_level_buffer = 10.0 * (historyBuffers.Sum(x => x.line_level * x.decay) + lineNoiseBuffers.Where(x => x.bufferType == EBufferType.LineNoise).Sum(x => x.line_level_tot * x.decay)) / (historyBuffers.Sum(x => x.decay) + lineNoiseBuffers.Where(x => x.bufferType == EBufferType.LineNoise).Sum(x => x.decay));
                        }

                    }
                    LineScore = (float)SQUtilities.SQUtilities.Clamp(line_level_buffer, 0, 10);

                    double clipBuffer = 0;
                    if (lineNoiseBuffers.Count > 0)
                    {
                        // Each clipped window adds 100 times its decay, so one clipped window
                        // holds the score at the 10 cap for six passes (0.7^6 is about 0.118) and
                        // gives about 8.2 on the seventh.
                        clipBuffer = 100 * lineNoiseBuffers.Where(x => x.bufferType == EBufferType.Clipped).Sum(x => x.decay);
                    }
                    ClippingScore = (float)SQUtilities.SQUtilities.Clamp(clipBuffer, 0, 10);

                    double motion_artifactBuffer = 0;
                    // Scoring starts only with more than five motion windows; even six windows at
                    // weight 0.1 sum to 60, which is clamped to 10.
                    if (motionCount > 5)
                    {
                        motion_artifactBuffer = 100 * motionArtifactBuffers.Sum(x => x.decay);
                    }
                    MotionArtifactScore = (float)SQUtilities.SQUtilities.Clamp(motion_artifactBuffer, 0, 10);

                }
            }


            public void Flush()
            {
                // Takes this tracker's lock and then _syncLock, while Append takes _syncLock
                // alone. SNR, the percentages and the scores are not reset here and keep their
                // values until the next window completes.
                lock (this)
                {
                    mCurrentTime = SampleTime.Zero;
                    lock (_syncLock)
                    {
                        this.currentBuffer = new List<float>();
                    }
                    this.signal_acrms = this.baseline_acrms = this.history_acrms=0.0f;
                    this.signalCount = this.baselineCount = this.historyCount = this.motionCount = 0;

                    this.signal_peakFreq = this.baseline_peakFreq = this.motion_peakFreq = 0.0f;
                    this.signal_medFreq = this.baseline_medFreq = this.motion_medFreq = 0.0f;

                    this.baselineBuffers = new List<SQBuffer>();
                    this.signalBuffers = new List<SQBuffer>();
                    this.motionArtifactBuffers = new List<SQBuffer>();
                    this.historyBuffers = new List<SQBuffer>();
                    this.lineNoiseBuffers = new List<SQBuffer>();
                }
            }


            /// <summary>
            /// Three-centre k-means on ac_rms, seeded by position from historyBuffers, which this
            /// class fills in arrival order, so the seeds are the oldest, quarter-way and half-way
            /// entries. Ties go to the mid group, and the outputs come from the third pass.
            /// </summary>
            public void KmeansCutoff(out float outBaseline, out int baselineCount, out float outSignal, out int signalCount)
            {
                signalCount = baselineCount = 0;
                outBaseline = outSignal = 0.0f;
                if (historyBuffers.Count < 3)
                {
                    return;
                }
                float baseline = historyBuffers[0].ac_rms;
                float mid = historyBuffers[(int)(historyBuffers.Count * 0.25)].ac_rms;
                float signal = historyBuffers[(int)(historyBuffers.Count * 0.50)].ac_rms;
                for (int i = 0; i < 3; i++)
                {

                    ConcurrentBag<SQBuffer> baseline_ac_rms = new ConcurrentBag<SQBuffer>();
                    ConcurrentBag<SQBuffer> signal_ac_rms = new ConcurrentBag<SQBuffer>();
                    ConcurrentBag<SQBuffer> mid_ac_rms = new ConcurrentBag<SQBuffer>();

                    Parallel.ForEach(historyBuffers, x =>
                        {
                            // This rewrites bufferType on every history window, and those tags are
                            // what the stage code in CompleteCurrentBuffer counts.
                            if (Math.Abs(x.ac_rms - baseline) < Math.Abs(x.ac_rms - signal) && Math.Abs(x.ac_rms - baseline) < Math.Abs(x.ac_rms - mid))
                            {
                                x.bufferType = EBufferType.Baseline;
                                baseline_ac_rms.Add(x);
                            }
                            else if (Math.Abs(x.ac_rms - signal) < Math.Abs(x.ac_rms - baseline) && Math.Abs(x.ac_rms - signal) < Math.Abs(x.ac_rms - mid))
                            {
                                x.bufferType = EBufferType.Signal;
                                signal_ac_rms.Add(x);
                            }
                            else
                            {
                                x.bufferType = EBufferType.Indeterminate;
                                mid_ac_rms.Add(x);
                            }

                        });
                    if (baseline_ac_rms.Count > 0)
                    {
                        baseline = (float)(baseline_ac_rms.Sum(x => x.ac_rms * x.decay) / baseline_ac_rms.Sum(x => x.decay));
                    }
                    if (signal_ac_rms.Count > 0)
                    {
                        signal = (float)(signal_ac_rms.Sum(x => x.ac_rms * x.decay) / signal_ac_rms.Sum(x => x.decay));
                    }
                    if (mid_ac_rms.Count > 0)
                    {
                        mid = (float)(mid_ac_rms.Sum(x => x.ac_rms * x.decay) / mid_ac_rms.Sum(x => x.decay));
                    }

                    baselineCount = baseline_ac_rms.Count;
                    signalCount = signal_ac_rms.Count;
                    outBaseline = baseline;
                    outSignal = signal;
                }
            }
            /// <summary>
            /// Copies the four lists into bags, then returns each list's count and decay-weighted
            /// means; an empty list leaves its outputs at 0.
            /// </summary>
            public void EstimatesUpdate(out float outBaseline_acrms, out float outSignal_acrms, out float outHistory_acrms,
                out float outBaseline_peakFreq, out float outSignal_peakFreq, out float outMotion_peakFreq, out float outBaseline_medFreq, out float outSignal_medFreq, out float outMotion_medFreq, out int outBaselineCount,
                out int outSignalCount, out int outMotionCount, out int outHistoryCount)
            {
                outSignalCount = outBaselineCount = outMotionCount = outHistoryCount = 0;
                outBaseline_acrms = outSignal_acrms = outHistory_acrms = 0.0f;

                outBaseline_peakFreq = outSignal_peakFreq = outMotion_peakFreq = 0.0f;
                outBaseline_medFreq = outSignal_medFreq = outMotion_medFreq = 0.0f;

                ConcurrentBag<SQBuffer> baselineBuffers_res = new ConcurrentBag<SQBuffer>();
                ConcurrentBag<SQBuffer> signalBuffers_res = new ConcurrentBag<SQBuffer>();
                ConcurrentBag<SQBuffer> historyBuffers_res = new ConcurrentBag<SQBuffer>();
                ConcurrentBag<SQBuffer> motionBuffers_res = new ConcurrentBag<SQBuffer>();
                for (int i = 0; i < this.baselineBuffers.Count; i++)
                {
                    baselineBuffers_res.Add(this.baselineBuffers[i]);
                }
                for (int i = 0; i < this.signalBuffers.Count; i++)
                {
                    signalBuffers_res.Add(this.signalBuffers[i]);
                }
                for (int i = 0; i < this.historyBuffers.Count; i++)
                {
                    historyBuffers_res.Add(this.historyBuffers[i]);
                }
                for (int i = 0; i < this.motionArtifactBuffers.Count; i++)
                {
                    motionBuffers_res.Add(this.motionArtifactBuffers[i]);
                }

                outSignalCount = signalBuffers_res.Count;
                outBaselineCount = baselineBuffers_res.Count;
                outMotionCount = motionBuffers_res.Count;
                outHistoryCount = historyBuffers_res.Count;
                if (outBaselineCount > 0)
                {
                    // Example: baseline windows with ac_rms 0.1 at weight 0.7 and 0.2 at weight
                    // 0.343 give (0.07 + 0.0686) / 1.043, about 0.133.
                    outBaseline_acrms = (float)(baselineBuffers_res.Sum(x => x.ac_rms * x.decay) / baselineBuffers_res.Sum(x => x.decay));

                    outBaseline_peakFreq = (float)(baselineBuffers_res.Sum(x => x.spectrumPeakLoc * x.decay) / baselineBuffers_res.Sum(x => x.decay));
                    outBaseline_medFreq = (float)(baselineBuffers_res.Sum(x => x.spectrumMedLoc * x.decay) / baselineBuffers_res.Sum(x => x.decay));

                }
                if (outSignalCount > 0)
                {

                    outSignal_acrms = (float)(signalBuffers_res.Sum(x => x.ac_rms * x.decay) / signalBuffers_res.Sum(x => x.decay));
                    outSignal_peakFreq = (float)(signalBuffers_res.Sum(x => x.spectrumPeakLoc * x.decay) / signalBuffers_res.Sum(x => x.decay));
                    outSignal_medFreq = (float)(signalBuffers_res.Sum(x => x.spectrumMedLoc * x.decay) / signalBuffers_res.Sum(x => x.decay));

                }
                if (outMotionCount > 0)
                {

                    outMotion_peakFreq = (float)(motionBuffers_res.Sum(x => x.spectrumPeakLoc * x.decay) / motionBuffers_res.Sum(x => x.decay));
                    outMotion_medFreq = (float)(motionBuffers_res.Sum(x => x.spectrumMedLoc * x.decay) / motionBuffers_res.Sum(x => x.decay));

                }
                if (outHistoryCount > 0)
                {

                    outHistory_acrms = (float)(historyBuffers_res.Sum(x => x.ac_rms * x.decay) / historyBuffers_res.Sum(x => x.decay));
                }
            }

            /// <summary>
            /// Returns 0 for baseline, 1 for signal and 2 for motion artifact, judging the window's
            /// rms, peak and median frequency against the running estimates and their counts.
            /// </summary>
            public int SignalBaseline(double lineLev, double peakLoc, double medLoc, float bufferRms, float bas_acrms, float sig_acrms, float bas_peakFreq, float sig_peakFreq, float mot_peakFreq, float bas_medFreq, float sig_medFreq, float mot_medFreq, int basC, int sigC, int motC)
            {
                // Windows with peak or median at or below 10 Hz are baseline only when their rms
                // is within 20% of the baseline estimate, otherwise motion. With baseline 0.1, rms
                // 0.11 gives 0 and 0.15 gives 2; with no baseline yet they are motion.
                if (peakLoc <= 10 || medLoc <= 10)
                {
                    if ((basC > 0) && (Math.Abs(bufferRms - bas_acrms) / bas_acrms <= 0.2))
                    {
                        return 0;
                    }
                    else
                    {
                        return 2;
                    }
                }
                else
                {
                    // Quieter than the baseline estimate means baseline. Louder than the signal
                    // estimate means signal, unless motion estimates exist and both peak and
                    // median sit nearer the motion ones.
                    if (basC > 0 && bufferRms < bas_acrms)
                    {
                        return 0;
                    }
                    else if (sigC > 0 && bufferRms > sig_acrms)
                    {
                        if (sigC > 0 && motC > 0 && Math.Abs(medLoc - mot_medFreq) < Math.Abs(medLoc - sig_medFreq) && Math.Abs(peakLoc - mot_peakFreq) < Math.Abs(peakLoc - sig_peakFreq))
                        {
                            return 2;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                    else if (medLoc <= 50)
                    {
                        // With median at or below 50 Hz: signal if both frequencies lie nearer the
                        // signal estimates, or if rms is at least 20% off baseline; otherwise
                        // baseline, which is also the result before any estimates exist.
                        if (sigC > 0 && basC > 0 && Math.Abs(medLoc - sig_medFreq) < Math.Abs(medLoc - bas_medFreq) && Math.Abs(peakLoc - sig_peakFreq) < Math.Abs(peakLoc - bas_peakFreq))
                        {
                            return 1;
                        }
                        else if (basC > 0 && Math.Abs(bufferRms - bas_acrms) / bas_acrms >= 0.2)
                        {
                            return 1;
                        }
                        return 0;
                    }
                    else
                    {
                        // With median above 50 Hz: baseline if rms is within 20% of baseline and
                        // both frequencies sit nearer the baseline estimates, or if rms is within
                        // 5%; otherwise signal, which is also the result before any estimates
                        // exist.
                        if (sigC > 0 && basC > 0 && Math.Abs(bufferRms - bas_acrms) / bas_acrms <= 0.2 && Math.Abs(medLoc - sig_medFreq) > Math.Abs(medLoc - bas_medFreq) && Math.Abs(peakLoc - sig_peakFreq) > Math.Abs(peakLoc - bas_peakFreq))
                        {
                            return 0;
                        }
                        else if (basC > 0 && Math.Abs(bufferRms - bas_acrms) / bas_acrms <= 0.05)
                        {
                            return 0;
                        }
                        return 1;
                    }
                }
            }
        }
    }
}
