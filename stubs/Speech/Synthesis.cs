// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech), using the tone code instead of speech:
// the configuration (any key is taken; language and voice are kept but change nothing) and the synthesizer,
// whose "speech" is the tone code of the text as 16 kHz, 16-bit, mono PCM. Called members only.
using System;
using System.Buffers.Binary;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;
using NAudio.Wave;

namespace Microsoft.CognitiveServices.Speech
{
    public sealed class SpeechConfig
    {
        SpeechConfig() { }
        public static SpeechConfig FromSubscription(string subscriptionKey, string region) => new SpeechConfig();
        public string SpeechRecognitionLanguage { get; set; } = "en-US";
        public string SpeechSynthesisVoiceName { get; set; } = "";
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        internal const int SampleRate = 16000;

        /// <summary>audioConfig null: the audio is only handed back in the result (the only use here).</summary>
        public SpeechSynthesizer(SpeechConfig speechConfig, AudioConfig audioConfig) { }

        public Task<SpeechSynthesisResult> SpeakTextAsync(string text)
        {
            float[] samples = ToneCode.Encode(text ?? "", SampleRate);
            var pcm = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(2 * i), (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue));
            return Task.FromResult(new SpeechSynthesisResult(ResultReason.SynthesizingAudioCompleted, pcm));
        }

        public void Dispose() { }
    }

    public sealed class SpeechSynthesisResult : IDisposable
    {
        internal SpeechSynthesisResult(ResultReason reason, byte[] pcm) { Reason = reason; Pcm = pcm; }
        public ResultReason Reason { get; }
        internal byte[] Pcm { get; }
        public void Dispose() { }
    }

    public sealed class AudioDataStream : IDisposable
    {
        readonly byte[] pcm;
        AudioDataStream(byte[] pcm) => this.pcm = pcm;
        public static AudioDataStream FromResult(SpeechSynthesisResult result) => new AudioDataStream(result.Pcm);

        /// <summary>Writes the audio as a RIFF WAV file (16 kHz, 16-bit, mono PCM).</summary>
        public Task SaveToWaveFileAsync(string fileName) => Task.Run(() =>
        {
            using var writer = new WaveFileWriter(fileName, new WaveFormat(SpeechSynthesizer.SampleRate, 16, 1));
            writer.Write(pcm, 0, pcm.Length);
        });

        public void Dispose() { }
    }
}
