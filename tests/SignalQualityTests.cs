/*
 * xUnit tests feed synthetic sample streams into SignalQualityProcessing, its nested per-channel
 * MiteTra and the standalone MiteTra, then check the scores and flags they report. Signals are
 * closures over a sample index, cut into blocks of 250 and stamped with contiguous SampleTime
 * ranges. Analysis completes asynchronously, so the Stream helpers wait after each block until a
 * new window is filed or the pending buffer empties, and the ramp checks poll until the expected
 * windows exist. Private state is read under a lock on the processor, some of it through
 * reflection, and test parallelization is off for the assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using LanlaBex;
using SQ;
using SQUtilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SignalQualityTests
{
    const double Fs = 2000;
    /// <summary>
    /// 250 samples at 2000 Hz are 0.125 s, and the ramp checks expect windows of exactly this
    /// length.
    /// </summary>
    const int Block = 250;

    /// <summary>
    /// Phase comes from the absolute sample index, so a tone runs on unbroken across blocks.
    /// </summary>
    static double Tone(long n, double f) => Math.Sin(2 * Math.PI * f * n / Fs);

    // Four blocks of quiet 24 and 32 Hz baseline with a little noise (rms 0.016), then four blocks of
    // broadband bursts, and so on.
    static Func<long, double> Muscle()
    {
        // Each call gets its own generator seeded with 1, so two calls give identical streams. The
        // closure consumes draws in call order, so samples must be requested in sequence to repeat
        // a stream.
        var random = new Random(1);
        return n => n / Block / 4 % 2 == 1 ? random.NextDouble() * 2 - 1 : 0.02 * Tone(n, 24) + 0.01 * Tone(n, 32) + 0.004 * (random.NextDouble() * 2 - 1);
    }

    /// <summary>
    /// Channels in a test differ only in key, description and symmetric range ±range.
    /// </summary>
    static SignalQualityProcessing.SQ_AnalogInputBlockChannel Channel(string key, string desc = "emg sensor", double range = 5)
    {
        return new SignalQualityProcessing.SQ_AnalogInputBlockChannel { RangeMin = -range, RangeMax = range, PerChannelSampleRate = Fs, aibc_chan = key, chan_desc = desc };
    }

    /// <summary>
    /// The block index is widened to long before multiplying, so block b covers samples b*250 to
    /// b*250+249 without int overflow.
    /// </summary>
    static float[] Samples(Func<long, double> signal, int block)
    {
        var samples = new float[Block];
        for (int i = 0; i < Block; i++) samples[i] = (float)signal((long)block * Block + i);
        return samples;
    }

    // Block b of blocks of the given length, cut from a ramp whose value is the sample's index.
    static float[] Ramp(int b, int length) => Enumerable.Range(b * length, length).Select(n => (float)n).ToArray();

    // The windows that a channel has analysed and still holds; each analysis files its window at
    // the end of one of these lists.
    static List<SignalQualityProcessing.MiteTra.SQBuffer>[] Filed(SignalQualityProcessing.MiteTra channel)
    {
        // The lists are copied under a lock on the channel, so the caller enumerates a snapshot
        // rather than lists that may change meanwhile.
        lock (channel) return new[] { channel.historyBuffers.ToList(), channel.lineNoiseBuffers.ToList(), channel.motionArtifactBuffers.ToList() };
    }

    // Feeds count blocks stamped from zero, letting each window's analysis finish before the next block.
    static void Stream(SignalQualityProcessing processor, SignalQualityProcessing.SQ_AnalogInputBlockChannel chan, Func<long, double> signal, int count)
    {
        for (int b = 0; b < count; b++)
        {
            // Records the last window in each list, or three nulls if the channel does not exist
            // yet.
            var before = processor.mData.TryGetValue(chan.aibc_chan, out var channel) ? Filed(channel).Select(l => l.LastOrDefault()).ToList() : new() { null, null, null };
            processor.AppendSamples(chan, Samples(signal, b), new SampleTime((long)b * Block), new SampleTime((long)(b + 1) * Block));
            // Waits until a last entry changes, meaning the block's window was filed. The
            // assertion fails if that takes over 10 s.
            Assert.True(SpinWait.SpinUntil(() => !Filed(processor.mData[chan.aibc_chan]).Select(l => l.LastOrDefault()).SequenceEqual(before), 10000));
        }
    }

    /// <summary>
    /// The standalone processor keeps pending samples in a private List&lt;float&gt;, read here by
    /// reflection.
    /// </summary>
    static readonly FieldInfo currentBuffer = typeof(MiteTra).GetField("currentBuffer", BindingFlags.NonPublic | BindingFlags.Instance);

    static void Stream(MiteTra processor, Func<long, double> signal, int count)
    {
        for (int b = 0; b < count; b++)
        {
            processor.AppendValues(Samples(signal, b), Fs, 5, -5, new SampleTime((long)b * Block), new SampleTime((long)(b + 1) * Block));
            // An empty pending list means the block's samples were taken for analysis.
            Assert.True(SpinWait.SpinUntil(() => { lock (processor) return ((List<float>)currentBuffer.GetValue(processor)).Count == 0; }, 10000));
        }
    }

    [Fact]
    public void CleanStreamSortsSignalFromBaseline()
    {
        var processor = new SignalQualityProcessing();
        Stream(processor, Channel("clean"), Muscle(), 80);

        Assert.True(processor.SNR("clean") > 5);
        // The baseline's rms is sqrt(0.02²/2 + 0.01²/2 + 0.004²/3) ≈ 0.016, which this range
        // brackets.
        Assert.InRange(processor.NoiseBaseline("clean"), 0.014f, 0.018f);
        Assert.True(processor.PercentSignalComplete("clean") > 0);
        Assert.True(processor.PercentBaselineComplete("clean") > 0);
        Assert.Equal(3, processor.PercentHistoryComplete("clean"));
        Assert.False(processor.HasLineScore("clean") || processor.HasClipping("clean") || processor.HasMotionArtifact("clean"));

        // Blocks of one and a half windows, fed without waiting through both entry points: each
        // sample of a ramp lands in exactly one window of 250.
        var ramp = Channel("ramp", range: 1e5);
        // 20 blocks of 375 are 7500 samples, 30 windows of 250. Odd blocks go straight to the
        // channel, which block 0 creates. The ±1e5 range keeps ramp values up to 7499 inside it.
        for (int b = 0; b < 20; b++)
        {
            var (t1, t2) = (new SampleTime(b * 375), new SampleTime((b + 1) * 375));
            if (b % 2 == 0) processor.AppendSamples(ramp, Ramp(b, 375), t1, t2);
            else processor.mData["ramp"].AppendValues(Ramp(b, 375), ramp, t1, t2);
        }
        // Polls until 30 windows are filed; the next line checks that there are no more than 30.
        Assert.True(SpinWait.SpinUntil(() => Filed(processor.mData["ramp"]).Sum(l => l.Count) >= 30, 10000));
        var windows = Filed(processor.mData["ramp"]).SelectMany(l => l).ToList();
        Assert.Equal(30, windows.Count);
        // A ramp window of 250 consecutive samples has peak-to-peak 249, so any gap, overlap or
        // other length would show.
        Assert.All(windows, w => Assert.Equal(Block - 1, w.pkpk));
    }

    [Fact]
    public void LineNoiseIsFlaggedAnd75HzMultiplesOnlyOnTrignoChannels()
    {
        var processor = new SignalQualityProcessing();
        var muscle = Muscle();
        // The three channels run in sequence on separate generators. Trigno and other get the same
        // 600 Hz tone and differ only in description.
        Stream(processor, Channel("hum"), n => muscle(n) + 3 * Tone(n, 60), 40);
        Stream(processor, Channel("trigno", "trigno sensor"), n => 3 * Tone(n, 600), 40);
        Stream(processor, Channel("other"), n => 3 * Tone(n, 600), 40);

        Assert.True(processor.HasLineScore("hum"));
        Assert.Equal(0, processor.PercentSignalComplete("hum"));
        Assert.True(processor.LineScore("trigno") > SignalQualityProcessing.LineNoiseThreshold);
        Assert.False(processor.LineScore("other") > SignalQualityProcessing.LineNoiseThreshold);
    }

    [Fact]
    public void ClippingIsFlaggedAtTheEdgeOfTheInputRange()
    {
        var processor = new SignalQualityProcessing();
        Func<long, double> Clipped()
        {
            var muscle = Muscle();
            // The factory gives each channel a fresh generator, so narrow and wide see identical
            // samples. At ±5 they touch the narrow range's limits but stay at half scale on ±10.
            return n => Math.Clamp(10 * muscle(n), -5, 5);
        }
        Stream(processor, Channel("narrow"), Clipped(), 40);
        Stream(processor, Channel("wide", range: 10), Clipped(), 40);

        Assert.True(processor.HasClipping("narrow"));
        Assert.False(processor.HasClipping("wide"));
    }

    [Fact]
    public void SlowLargeSwingsAreAMotionArtifact()
    {
        var processor = new SignalQualityProcessing();
        var muscle = Muscle();
        Stream(processor, Channel("motion"), n => muscle(n) + 2 * Tone(n, 2), 40);

        Assert.True(processor.HasMotionArtifact("motion"));
    }

    [Fact]
    public void FlushAcceptsARestartedStreamAndForgetsTheOldOne()
    {
        var processor = new SignalQualityProcessing();
        var chan = Channel("chan");
        var muscle = Muscle();
        Stream(processor, chan, n => muscle(n) + 2 * Tone(n, 2), 40);
        Assert.True(processor.HasMotionArtifact("chan"));

        processor.Flush();
        // Stamps restart at zero after Flush, and a fresh Muscle gives four quiet and four burst
        // blocks.
        Stream(processor, chan, Muscle(), 8);

        Assert.False(processor.HasMotionArtifact("chan"));
        Assert.True(processor.SNR("chan") > 1);
    }

    [Fact]
    public void OlderProcessorReportsSnrNoiseBaselineAndLineScore()
    {
        var clean = new MiteTra();
        Stream(clean, Muscle(), 80);
        var hum = new MiteTra();
        // A bare 60 Hz tone with amplitude 1 and no muscle signal.
        Stream(hum, n => Tone(n, 60), 40);

        Assert.True(clean.SNR > 1);
        Assert.True(clean.NoiseBaseline > 0);
        Assert.True(hum.LineScore > 5);

        // Blocks of one and a half chunks, fed while earlier chunks are analysed: each sample of a
        // ramp lands in exactly one chunk of at least 250, or waits for the next.
        var ramp = new MiteTra();
        for (int b = 0; b < 20; b++)
        {
            ramp.AppendValues(Ramp(b, 375), Fs, 1e5, -1e5, new SampleTime(b * 375), new SampleTime((b + 1) * 375));
            // The short sleep lets appends and analysis interleave.
            Thread.Sleep(1);
        }
        // Fewer than 250 pending samples cannot form another chunk, so analysis is done.
        Assert.True(SpinWait.SpinUntil(() => { lock (ramp) return ((List<float>)currentBuffer.GetValue(ramp)).Count < Block; }, 10000));
        lock (ramp)
        {
            var history = (IEnumerable)typeof(MiteTra).GetField("historyBuffers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ramp);
            // A chunk of a ramp has peak-to-peak one less than its length.
            var lengths = history.Cast<object>().Select(c => (float)c.GetType().GetField("pkpk").GetValue(c) + 1).ToList();
            Assert.All(lengths, length => Assert.True(length >= Block));
            // Chunk lengths plus leftover samples must equal all 7500 appended samples.
            Assert.Equal(20 * 375, lengths.Sum() + ((List<float>)currentBuffer.GetValue(ramp)).Count);
        }
    }

    [Fact]
    public void PointsAddSubtractAndConvert()
    {
        Point sum = new PNT(1, 2) + new PNT(3, -5);
        // The difference is (1 - 3, 2 - (-5)) = (-2, 7).
        Size difference = new PNT(1, 2) - new PNT(3, -5);

        Assert.Equal(new Point(4, -3), sum);
        Assert.Equal(new Size(-2, 7), difference);
    }

    // Estimates: baseline rms 0.1 at 30 Hz, signal rms 0.5 at 200 Hz, motion at 15 Hz.
    [Theory]
    [InlineData(4, 8, 1.0, 0, 0, 0, 2)]       // slow window with no baseline: motion
    [InlineData(4, 8, 0.11, 1, 0, 0, 0)]      // slow window within 20% of the baseline: baseline
    [InlineData(100, 100, 0.05, 1, 1, 0, 0)]  // quieter than the baseline: baseline
    [InlineData(200, 200, 1.0, 1, 1, 1, 1)]   // louder than the signal: signal
    [InlineData(20, 20, 1.0, 1, 1, 1, 2)]     // louder than the signal with a motion spectrum: motion
    [InlineData(40, 40, 0.2, 0, 0, 0, 0)]     // no estimates, median up to 50 Hz: baseline
    [InlineData(100, 100, 0.2, 0, 0, 0, 1)]   // no estimates, broadband: signal
    [InlineData(40, 40, 0.3, 1, 1, 0, 1)]     // low median, well above the baseline: signal
    public void SignalBaselineDecidesEachWindow(double peak, double median, double rms, int baselines, int signals, int motions, int expected)
    {
        // The processor needs only a descriptor here, as SignalBaseline is called directly with no
        // samples.
        var processor = new SignalQualityProcessing.MiteTra(Channel("chan"));

        // The estimate frequencies 30, 200 and 15 go in twice, and the three counts tell how many
        // baseline, signal and motion estimates exist. The decision is 0 for baseline, 1 for
        // signal and 2 for motion, as the cases list.
        int decision = processor.SignalBaseline(0, peak, median, (float)rms, 0.1f, 0.5f, 30, 200, 15, 30, 200, 15, baselines, signals, motions);

        Assert.Equal(expected, decision);
    }

    [Fact]
    public void HarmonicsGiveLineRatiosPeakAndMedianOfKnownTones()
    {
        static double[] Tones(params (double f, double amplitude)[] tones)
        {
            var data = new double[Block];
            // Every tone used below is a multiple of 8 Hz, the bin spacing of 250 samples at 2000
            // Hz.
            for (int i = 0; i < Block; i++) foreach (var tone in tones) data[i] += tone.amplitude * Tone(i, tone.f);
            return data;
        }

        SignalQualityProcessing.MiteTra.SQBuffer.CalculateHarmonicsCharacteristics(Tones((56, 1)), Fs, out double line, out _, out _, out _, out _, false);
        Assert.InRange(line, 0.8, 0.87);

        SignalQualityProcessing.MiteTra.SQBuffer.CalculateHarmonicsCharacteristics(Tones((600, 1)), Fs, out line, out double trigno, out double total, out _, out _, false);
        Assert.InRange(trigno, 0.8, 0.87);
        // With the flag false, the 600 Hz tone shows in the trigno ratio, yet the total equals the
        // line ratio. With it true, the total equals the trigno ratio.
        Assert.Equal(line, total);
        SignalQualityProcessing.MiteTra.SQBuffer.CalculateHarmonicsCharacteristics(Tones((600, 1)), Fs, out _, out trigno, out total, out _, out _, true);
        Assert.Equal(trigno, total);

        SignalQualityProcessing.MiteTra.SQBuffer.CalculateHarmonicsCharacteristics(Tones((96, 1.2), (304, 1), (800, 1.3)), Fs, out _, out _, out _, out double peak, out double median, false);
        // The peak is the loudest tone (amplitude 1.3), and the median is the middle tone, not a
        // frequency between tones.
        Assert.Equal(800, peak);
        Assert.Equal(304, median);
    }

    [Fact]
    public void HarmlessMistakesAreRefused()
    {
        var processor = new SignalQualityProcessing();
        // A key never appended gives zero scores and false flags instead of an error.
        Assert.Equal(0, processor.SNR("never seen"));
        Assert.Equal(0, processor.LineScore("never seen"));
        Assert.False(processor.HasLineScore("never seen") || processor.HasClipping("never seen") || processor.HasMotionArtifact("never seen"));

        Stream(processor, Channel("chan"), Muscle(), 8);
        var channel = processor.mData["chan"];

        // A block stamped from zero again after 8 blocks is refused.
        Assert.False(channel.AppendSamples(new float[Block], SampleTime.Zero, new SampleTime(Block)));
        Assert.False(channel.AppendSamples(null, new SampleTime(8 * Block), new SampleTime(9 * Block)));
        // Neither refused call moved the clock from 2000 ticks.
        Assert.Equal(8 * Block, channel.mCurrentTime - SampleTime.Zero);
    }
}
