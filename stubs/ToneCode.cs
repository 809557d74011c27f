// Stand-in for speech itself: no speech model is at hand, so the speech stand-ins speak and hear a tone code.
// Each character of a text is a short tone of its own pitch (all below 3.4 kHz, so it passes a phone line),
// followed by a short gap; utterances are parted by longer silence. Encode writes it, Decode reads it back
// from audio at any sample rate. Shared by the Speech stand-in, the services stand-in and the tone command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NAudio.Wave;

internal static class ToneCode
{
    const string Alphabet = " abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZäöüÄÖÜß0123456789.,:;?!-_@[]{}()/+'\"#&%*=<>";
    const double BaseHz = 400, StepHz = 30, ToneSec = 0.07, GapSec = 0.03, EdgeSec = 0.1, Amplitude = 0.5;

    static double Pitch(int symbol) => BaseHz + symbol * StepHz;

    /// <summary>The tone code of a text as mono samples in [-1, 1]; characters outside the code are left out.</summary>
    public static float[] Encode(string text, int sampleRate)
    {
        var samples = new List<float>();
        int tone = (int)(ToneSec * sampleRate), gap = (int)(GapSec * sampleRate), fade = sampleRate / 200;
        samples.AddRange(new float[(int)(EdgeSec * sampleRate)]);
        foreach (char c in text)
        {
            int symbol = Alphabet.IndexOf(c);
            if (symbol < 0) continue;
            for (int i = 0; i < tone; i++)
            {
                double envelope = Math.Min(1.0, Math.Min(i, tone - 1 - i) / (double)fade);
                samples.Add((float)(Amplitude * envelope * Math.Sin(2 * Math.PI * Pitch(symbol) * i / sampleRate)));
            }
            samples.AddRange(new float[gap]);
        }
        samples.AddRange(new float[(int)(EdgeSec * sampleRate)]);
        return samples.ToArray();
    }

    /// <summary>Reads the tone code back: one line per utterance (utterances are parted by 0.25 s of silence or more).</summary>
    public static string Decode(float[] samples, int sampleRate)
    {
        int frame = Math.Max(1, sampleRate / 200); // 5 ms frames
        int frames = samples.Length / frame;
        var level = new double[frames];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            for (int i = f * frame; i < (f + 1) * frame; i++) sum += samples[i] * samples[i];
            level[f] = Math.Sqrt(sum / frame);
        }
        double threshold = Math.Max(0.01, 0.1 * (frames > 0 ? level.Max() : 0));

        var text = new StringBuilder();
        int lastEnd = -1;
        for (int f = 0; f < frames;)
        {
            if (level[f] < threshold) { f++; continue; }
            int start = f;
            while (f < frames && level[f] >= threshold) f++;
            if ((f - start) * 5 < 30) continue; // clicks and noise are shorter than a tone
            if (lastEnd >= 0 && (start - lastEnd) * 5 >= 250) text.Append('\n');
            lastEnd = f;
            text.Append(Symbol(samples, (start + 2) * frame, (f - 2) * frame, sampleRate));
        }
        return text.ToString();
    }

    /// <summary>A WAV file (PCM or IEEE float, any rate) as mono samples, its channels mixed.</summary>
    public static float[] ReadWav(string path, out int sampleRate)
    {
        using var reader = new WaveFileReader(path);
        var provider = reader.ToSampleProvider();
        int channels = provider.WaveFormat.Channels;
        sampleRate = provider.WaveFormat.SampleRate;
        var mono = new List<float>();
        var buffer = new float[channels * 4096];
        for (int read; (read = provider.Read(buffer, 0, buffer.Length)) > 0;)
            for (int i = 0; i + channels <= read; i += channels)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++) sum += buffer[i + c];
                mono.Add(sum / channels);
            }
        return mono.ToArray();
    }

    static char Symbol(float[] samples, int from, int to, int sampleRate)
    {
        int best = 0;
        double bestPower = -1;
        for (int symbol = 0; symbol < Alphabet.Length && Pitch(symbol) < sampleRate / 2.0; symbol++)
        {
            double w = 2 * Math.PI * Pitch(symbol) / sampleRate, coeff = 2 * Math.Cos(w), s1 = 0, s2 = 0;
            for (int i = from; i < to; i++)
            {
                double s0 = samples[i] + coeff * s1 - s2;
                s2 = s1;
                s1 = s0;
            }
            double power = s1 * s1 + s2 * s2 - coeff * s1 * s2;
            if (power > bestPower) { bestPower = power; best = symbol; }
        }
        return Alphabet[best];
    }
}
