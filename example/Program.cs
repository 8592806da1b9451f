/*
 * Builds one descriptor per channel with a ±5 input range and the 2000 Hz rate. For each block it
 * makes a muscle-like waveform per channel, adds that channel's artifact and appends the block
 * with contiguous sample-time stamps. After the last block it reads each channel's scores and
 * flags by its key, then calls Flush.
 */
using System;
using System.Threading;
using SQ;
using SQUtilities;

// Streams four synthetic channels through SignalQualityProcessing, one 0.125 s block at a time,
// and prints each channel's scores.
const double Fs = 2000;
const int BlockSize = 250;
var processor = new SignalQualityProcessing();
// The seed is fixed, so runs repeat the same noise. Channels draw from this one generator in turn,
// so their noise differs from each other.
var random = new Random(1);
string[] names = { "clean", "hum", "clipped", "motion" };
var channels = new SignalQualityProcessing.SQ_AnalogInputBlockChannel[names.Length];
for (int c = 0; c < names.Length; c++)
{
    channels[c] = new SignalQualityProcessing.SQ_AnalogInputBlockChannel
    {
        RangeMin = -5,
        RangeMax = 5,
        PerChannelSampleRate = Fs,
        aibc_chan = names[c],
        chan_desc = names[c] + " muscle sensor"
    };
}

// 80 blocks of 250 samples are 20000 samples, 10 seconds at 2000 Hz.
for (int block = 0; block < 80; block++)
{
    // Groups of four blocks alternate: blocks 0 to 3 are quiet baseline, 4 to 7 broadband bursts,
    // 8 to 11 quiet, and so on, each phase lasting 0.5 s.
    bool burst = block / 4 % 2 == 1;
    for (int c = 0; c < names.Length; c++)
    {
        var samples = new float[BlockSize];
        for (int i = 0; i < BlockSize; i++)
        {
            // Time comes from the absolute sample index, so every sine keeps its phase across
            // block boundaries.
            double t = (block * BlockSize + i) / Fs;
            double muscle = burst ? random.NextDouble() * 2 - 1 : 0.02 * Math.Sin(2 * Math.PI * 24 * t) + 0.01 * Math.Sin(2 * Math.PI * 32 * t) + 0.004 * (random.NextDouble() * 2 - 1);
            // The clipped channel amplifies by 10 and clamps to ±5, the same limits as RangeMin
            // and RangeMax, so burst samples pile up at the range edge.
            samples[i] = (float)(names[c] switch
            {
                "hum" => muscle + 3 * Math.Sin(2 * Math.PI * 60 * t),
                "clipped" => Math.Clamp(10 * muscle, -5, 5),
                "motion" => muscle + 2 * Math.Sin(2 * Math.PI * 2 * t),
                _ => muscle
            });
        }
        // End of one block equals start of the next, e.g. block 3 spans ticks 750 to 1000.
        processor.AppendSamples(channels[c], samples, new SampleTime(block * BlockSize), new SampleTime((block + 1) * BlockSize));
    }
    // Blocks arrive in real time, as from a device; each window's analysis runs on the thread pool
    // meanwhile.
    Thread.Sleep(125);
}

foreach (string name in names)
{
    Console.WriteLine($"{name}: SNR {processor.SNR(name):F2}, NoiseBaseline {processor.NoiseBaseline(name):F4}, " +
        $"PercentSignalComplete {processor.PercentSignalComplete(name):F0}, PercentBaselineComplete {processor.PercentBaselineComplete(name):F0}, " +
        $"PercentHistoryComplete {processor.PercentHistoryComplete(name):F0}");
    Console.WriteLine($"  LineScore {processor.LineScore(name):F2} ({processor.HasLineScore(name)}), " +
        $"ClippingScore {processor.ClippingScore(name):F2} ({processor.HasClipping(name)}), " +
        $"MotionArtifactScore {processor.MotionArtifactScore(name):F2} ({processor.HasMotionArtifact(name)})");
}
processor.Flush();
