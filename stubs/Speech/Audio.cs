// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech.Audio), using the tone code instead of speech:
// the audio inputs a SpeechRecognizer decodes. A push stream takes 16 kHz, 16-bit, mono PCM (the SDK default);
// a WAV file may have any format. Called members only.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public abstract class AudioInputStream : IDisposable
    {
        public static PushAudioInputStream CreatePushStream() => new PushAudioInputStream();
        public virtual void Dispose() { }
    }

    public sealed class PushAudioInputStream : AudioInputStream
    {
        internal const int SampleRate = 16000;
        readonly object gate = new object();
        readonly List<float> pending = new List<float>();
        int oddByte = -1;
        bool closed;

        /// <summary>Appends 16 kHz, 16-bit little-endian mono PCM.</summary>
        public void Write(byte[] buffer, int size)
        {
            lock (gate)
            {
                if (closed || buffer == null) return;
                for (int i = 0; i < Math.Min(size, buffer.Length); i++)
                {
                    if (oddByte < 0) { oddByte = buffer[i]; continue; }
                    pending.Add((short)(oddByte | buffer[i] << 8) / 32768f);
                    oddByte = -1;
                }
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Marks the end of the stream.</summary>
        public void Close() { lock (gate) { closed = true; Monitor.PulseAll(gate); } }
        public override void Dispose() => Close();

        /// <summary>Takes what has been written, waiting up to timeoutMs for something; ended once closed and drained.</summary>
        internal float[] Take(int timeoutMs, out bool ended)
        {
            lock (gate)
            {
                if (pending.Count == 0 && !closed && timeoutMs > 0) Monitor.Wait(gate, timeoutMs);
                var chunk = pending.ToArray();
                pending.Clear();
                ended = closed;
                return chunk;
            }
        }
    }

    public sealed class AudioConfig : IDisposable
    {
        internal PushAudioInputStream Stream { get; private set; }
        internal float[] FileSamples { get; private set; }
        internal int FileSampleRate { get; private set; }

        public static AudioConfig FromStreamInput(AudioInputStream audioStream) =>
            new AudioConfig { Stream = audioStream as PushAudioInputStream ?? throw new ArgumentException("a push stream is needed") };

        /// <summary>Reads the WAV file at once: PCM 8/16/24/32 bit or IEEE float, any rate, channels mixed to mono.</summary>
        public static AudioConfig FromWavFileInput(string fileName)
        {
            float[] samples = ToneCode.ReadWav(fileName, out int sampleRate);
            return new AudioConfig { FileSamples = samples, FileSampleRate = sampleRate };
        }

        public void Dispose() { }
    }
}
