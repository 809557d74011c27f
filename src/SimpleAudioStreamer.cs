/*
 * Sends raw 16-bit PCM into a call's audio sender and halves 16 kHz PCM to 8 kHz. The constructor
 * keeps the sender only if it also accepts audio as an IMediaReceiver. SendAudio labels each
 * buffer as 8 kHz mono 16-bit without checking it, so 16 kHz audio should pass through
 * FastResample first. GetSample gives FastResample bounds-checked reads.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using Ozeki.Media;
using Ozeki.VoIP;
using Ozeki.VoIP.SDK;
using NAudio.Wave;
using NAudio.Lame;
using System.Net.Http;
using Microsoft.Extensions.Configuration;

namespace AiVoiceBot
{
    public class SimpleAudioStreamer : IDisposable
    {
        /// <summary>
        /// Set once in the constructor; when false, SendAudio silently drops every buffer.
        /// </summary>
        private readonly bool hasReceiver;

        public IMediaReceiver<AudioData, AudioFormat> audioReceiver;
        public SimpleAudioStreamer(PhoneCallAudioSender mediaSender)
        {
            if (mediaSender is IMediaReceiver<AudioData, AudioFormat> receiver)
            {
                this.audioReceiver = receiver;
                this.hasReceiver = true;
            }
            else
            {
                this.hasReceiver = false;
            }
        }

        public void SendAudio(byte[] audioData)
        {
            if (hasReceiver)
            {
                // The bytes are never inspected, so any other rate or channel count still gets
                // this 8 kHz mono label.
                AudioFormat format = new AudioFormat(sampleRate: 8000, channelCount: 1, bitDepth: 16);
                AudioData ozekiAudio = new AudioData(format, audioData, 0);

                // Hang továbbítása
                audioReceiver.OnDataReceived(this, ozekiAudio);
            }
            else
            {
                return;
            }
        }

        // Fejlett mintavételezés-csökkentés
        public byte[] FastResample(byte[] input, int inputRate, int outputRate)
        {
            // Ozeki-specifikus formátumokhoz igazítás (16kHz -> 8kHz 16 bit PCM)
            if (inputRate == 16000 && outputRate == 8000 && input.Length >= 4)
            {
                // 16-bit minták száma
                int inputSampleCount = input.Length / 2;
                // A trailing odd byte or odd sample is dropped, e.g. 320 input bytes (160 samples)
                // give 80 samples in 160 output bytes.
                int outputSampleCount = inputSampleCount / 2; // 2:1 arány a sample rate között
                byte[] output = new byte[outputSampleCount * 2];

                // Minden két mintából készítsünk egyet - intelligens átlagolás
                for (int i = 0; i < outputSampleCount; i++)
                {
                    // Output sample i reads input samples 2i-1, 2i, 2i+1 and 2i+2 with weights 1,
                    // 3, 3, 1 over 8, each index clamped to the buffer.
                    int inputIdx = i * 2;

                    // Ha nem az utolsó minta vagy pár
                    if (inputIdx < inputSampleCount - 1)
                    {
                        // 16-bit PCM mintákat olvasunk (little endian)
                        short sample1 = GetSample(input, Math.Max(0, inputIdx - 1));
                        // Example: for input 100, 200, 300, 400, output 0 is (100+300+600+300)/8 =
                        // 162 and output 1 is (200+900+1200+400)/8 = 337, with integer division
                        // truncating.
                        short sample2 = GetSample(input, inputIdx);
                        short sample3 = GetSample(input, Math.Min(inputSampleCount - 1, inputIdx + 1));
                        short sample4 = GetSample(input, Math.Min(inputSampleCount - 1, inputIdx + 2));

                        // Fejlett, de gyors 4-pont átlagolás (lágyító szűrő is egyben)
                        int mixedSample = (sample1 + 3 * sample2 + 3 * sample3 + sample4) / 8;

                        // Clipping védelem
                        short outputSample = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, mixedSample));

                        // Eredmény kiírása (16-bit little endian)
                        byte[] sampleBytes = BitConverter.GetBytes(outputSample);
                        output[i * 2] = sampleBytes[0];
                        output[i * 2 + 1] = sampleBytes[1];
                    }
                    else
                    {
                        // Utolsó mintánál csak egy-egy mintát veszünk
                        short finalSample = GetSample(input, inputIdx);
                        byte[] sampleBytes = BitConverter.GetBytes(finalSample);
                        output[i * 2] = sampleBytes[0];
                        output[i * 2 + 1] = sampleBytes[1];
                    }
                }

                // Any other rate pair, or fewer than 4 bytes, returns the input array itself
                // rather than a copy.
                return output;
            }

            // Ha nem a specifikus formátum, akkor az eredeti adatot adjuk vissza
            return input;
        }

        // 16-bit mintát olvas ki biztonságosan, határellenőrzéssel
        private short GetSample(byte[] data, int sampleIndex)
        {
            // Out-of-range indexes read as silence (0) instead of throwing.
            int byteIndex = sampleIndex * 2;
            if (byteIndex + 1 < data.Length)
            {
                return BitConverter.ToInt16(data, byteIndex);
            }
            return 0;
        }

        public void Dispose()
        {
        }

    }
}
