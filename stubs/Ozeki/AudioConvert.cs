// Stand-in for the Ozeki VoIP SIP SDK: audio helpers instead of the SDK's codecs and media pipeline.
// Reads WAV (NAudio) and MP3 (NLayer) files to mono floats at a wanted rate, and converts PCM chunks.
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Ozeki.Media
{
    internal static class AudioConvert
    {
        public static short ToShort(float f) => (short)Math.Clamp((int)Math.Round(f * 32767f), short.MinValue, short.MaxValue);

        /// <summary>A WAV (any PCM/float format) or MP3 file as mono samples at the given rate.</summary>
        public static float[] LoadMono(string path, int rate)
        {
            var samples = new List<float>();
            int channels, sourceRate;
            var buffer = new float[8192];
            if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                using var mp3 = new NLayer.MpegFile(path);
                channels = mp3.Channels; sourceRate = mp3.SampleRate;
                for (int n; (n = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0;) samples.AddRange(new ArraySegment<float>(buffer, 0, n));
            }
            else
            {
                using var wav = new WaveFileReader(path);
                var provider = wav.ToSampleProvider();
                channels = provider.WaveFormat.Channels; sourceRate = provider.WaveFormat.SampleRate;
                for (int n; (n = provider.Read(buffer, 0, buffer.Length)) > 0;) samples.AddRange(new ArraySegment<float>(buffer, 0, n));
            }
            var mono = new float[samples.Count / channels];
            for (int i = 0; i < mono.Length; i++)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++) sum += samples[i * channels + c];
                mono[i] = sum / channels;
            }
            return Resample(mono, sourceRate, rate);
        }

        /// <summary>Whole-signal resampling with NAudio's WDL resampler, read in small chunks (its upsampling
        /// goes wrong when one Read asks for many samples).</summary>
        public static float[] Resample(float[] mono, int from, int to)
        {
            if (from == to || mono.Length == 0) return mono;
            var resampler = new WdlResamplingSampleProvider(new ArrayProvider(mono, from), to);
            var result = new List<float>(checked((int)((long)mono.Length * to / from) + 960));
            var chunk = new float[960];
            for (int n; (n = resampler.Read(chunk, 0, chunk.Length)) > 0;) result.AddRange(new ArraySegment<float>(chunk, 0, n));
            return result.ToArray();
        }

        /// <summary>A PCM 16 bit chunk (any channels and rate) as 8 kHz mono samples; linear interpolation.</summary>
        public static short[] To8kMono(AudioFormat format, byte[] data)
        {
            int channels = Math.Max(1, format.ChannelCount), frames = data.Length / (2 * channels), rate = format.SampleRate > 0 ? format.SampleRate : 8000;
            var mono = new float[frames];
            for (int i = 0; i < frames * channels; i++) mono[i / channels] += BitConverter.ToInt16(data, 2 * i) / 32768f / channels;
            var result = new short[(int)((long)frames * 8000 / rate)];
            for (int i = 0; i < result.Length; i++)
            {
                double pos = (double)i * rate / 8000;
                int k = (int)pos;
                float a = mono[k], b = mono[Math.Min(k + 1, frames - 1)];
                result[i] = ToShort(a + (b - a) * (float)(pos - k));
            }
            return result;
        }

        sealed class ArrayProvider : ISampleProvider
        {
            readonly float[] data; int position;
            public ArrayProvider(float[] data, int rate) { this.data = data; WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(rate, 1); }
            public NAudio.Wave.WaveFormat WaveFormat { get; }
            public int Read(float[] buffer, int offset, int count)
            {
                int n = Math.Min(count, data.Length - position);
                Array.Copy(data, position, buffer, offset, n);
                position += n;
                return n;
            }
        }
    }
}
