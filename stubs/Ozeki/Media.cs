// Stand-in for the Ozeki VoIP SIP SDK: media types (formats, connector, recorder, playbacks, devices).
// Instead of an audio engine, sources hand 20 ms frames to the sinks they are connected to: playbacks decode a file
// (NAudio / NLayer) to 8 kHz mono and pace it in real time; the recorder gets the caller's audio from the call's
// media loop in its own format and writes it to its file. Microphone and Speaker do nothing (no device here).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ozeki.VoIP;

namespace Ozeki.Media
{
    public enum CodecMediaType { Audio, Video }

    public class CodecInfo
    {
        internal CodecInfo(int payloadType, string name) { PayloadType = payloadType; CodecName = name; }
        public int PayloadType { get; }
        public string CodecName { get; }
        public CodecMediaType MediaType => CodecMediaType.Audio;
        internal bool Disabled { get; set; }
    }

    public class VoIPEventArgs<T> : EventArgs { public VoIPEventArgs(T item) { Item = item; } public T Item { get; } }

    public interface IMediaReceiver<TData, TFormat> { void OnDataReceived(object sender, TData data); }

    public class AudioFormat
    {
        public AudioFormat(int sampleRate = 8000, int channelCount = 1, int bitDepth = 16) { SampleRate = sampleRate; ChannelCount = channelCount; BitDepth = bitDepth; }
        public int SampleRate { get; }
        public int ChannelCount { get; }
        public int BitDepth { get; }
        public override string ToString() => SampleRate + " Hz, " + BitDepth + " bit, " + ChannelCount + " ch";
    }

    public class AudioData
    {
        public AudioData(AudioFormat format, byte[] data, int timestamp) { Format = format; Data = data; }
        public AudioFormat Format { get; }
        public byte[] Data { get; }
        public CodecMediaType MediaType => CodecMediaType.Audio;
    }

    public class AudioDataReceivedArgs : EventArgs { public AudioDataReceivedArgs(AudioData data) { Data = data; } public AudioData Data { get; } }

    public class WaveFormat
    {
        public WaveFormat(int sampleRate, int bitsPerSample, int channels) { SampleRate = sampleRate; BitsPerSample = bitsPerSample; Channels = channels; }
        public int SampleRate { get; }
        public int BitsPerSample { get; }
        public int Channels { get; }
    }

    /// <summary>Something that sends audio; MediaConnector.Connect adds sinks to it, Disconnect removes them.</summary>
    public abstract class AudioSource : IDisposable
    {
        readonly List<AudioSink> sinks = new List<AudioSink>();
        internal void AddSink(AudioSink sink) { lock (sinks) if (sink != null && !sinks.Contains(sink)) sinks.Add(sink); }
        internal void RemoveSink(AudioSink sink) { lock (sinks) sinks.Remove(sink); }
        internal AudioSink[] Sinks { get { lock (sinks) return sinks.ToArray(); } }
        public virtual void Dispose() { }
    }

    /// <summary>Something that takes audio: 8 kHz mono frames from playbacks.</summary>
    public abstract class AudioSink : IDisposable
    {
        internal virtual void Receive(object source, short[] samples8k) { }
        public virtual void Dispose() { }
    }

    public class MediaConnector : IDisposable
    {
        public bool Connect(AudioSource source, AudioSink sink) { source?.AddSink(sink); return source != null && sink != null; }
        public bool Disconnect(AudioSource source, AudioSink sink) { source?.RemoveSink(sink); return source != null && sink != null; }
        public void Dispose() { }
    }

    public class AudioQualityEnhancer { }

    public class Microphone : AudioSource
    { public static Microphone GetDefaultDevice() => new Microphone(); public void Start() { } public void Stop() { } }

    public class Speaker : AudioSink
    { public static Speaker GetDefaultDevice() => new Speaker(); public void Start() { } public void Stop() { } }

    /// <summary>Takes the caller's audio in its own format (PCM 16 bit), raises DataReceived and writes its file.</summary>
    public class WaveStreamRecorder : AudioSink
    {
        readonly string fileName;
        readonly object gate = new object();
        NAudio.Wave.WaveFileWriter writer;
        bool started, ended;

        public WaveStreamRecorder(string fileName, WaveFormat format) { this.fileName = fileName; Format = format; }
        public WaveFormat Format { get; }
        public event EventHandler<AudioDataReceivedArgs> DataReceived;

        public void Start() { lock (gate) started = !ended; }
        public void Pause() { lock (gate) started = false; }
        public void Stop() { lock (gate) { started = false; ended = true; writer?.Dispose(); writer = null; } }
        public override void Dispose() => Stop();

        internal bool IsRecording { get { lock (gate) return started; } }

        /// <summary>One 20 ms frame of the caller (mono, at Format.SampleRate): to the file, then to DataReceived.</summary>
        internal void Deliver(float[] mono)
        {
            int channels = Math.Max(1, Format.Channels);
            var bytes = new byte[mono.Length * 2 * channels];
            for (int i = 0, o = 0; i < mono.Length; i++)
            {
                short s = AudioConvert.ToShort(mono[i]);
                for (int c = 0; c < channels; c++, o += 2) { bytes[o] = (byte)s; bytes[o + 1] = (byte)(s >> 8); }
            }
            lock (gate)
            {
                if (!started) return;
                try
                {
                    if (writer == null && !string.IsNullOrEmpty(fileName))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                        writer = new NAudio.Wave.WaveFileWriter(fileName, new NAudio.Wave.WaveFormat(Format.SampleRate, 16, channels));
                    }
                    writer?.Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: recorder file: " + ex.Message); }
            }
            var data = new AudioData(new AudioFormat(Format.SampleRate, channels, 16), bytes, 0);
            DataReceived?.Invoke(this, new AudioDataReceivedArgs(data));
        }
    }

    /// <summary>Plays a file to the connected sinks: 8 kHz mono, 20 ms frames, real-time pace.</summary>
    public abstract class AudioPlayback : AudioSource
    {
        const int Lead = 3; // frames sent ahead, so the call's buffer does not run dry between two frames
        readonly string file;
        volatile bool streaming, stopped;

        protected AudioPlayback(string file) { this.file = file; }
        public bool IsStreaming => streaming;

        public void Start()
        {
            if (streaming) return;
            streaming = true; stopped = false;
            foreach (var sink in Sinks)
                if ((sink as PhoneCallAudioSender)?.Call is PhoneCall call && call.CallState != CallState.Completed) call.Log("play " + Path.GetFileName(file));
            Task.Run(Stream);
        }

        public void Stop() { stopped = true; streaming = false; }
        public override void Dispose() => Stop();

        void Stream()
        {
            try
            {
                float[] audio = AudioConvert.LoadMono(file, 8000);
                var clock = Stopwatch.StartNew();
                for (int frame = 0; frame * 160 < audio.Length && !stopped; frame++)
                {
                    int wait = (frame - Lead) * 20 - (int)clock.ElapsedMilliseconds;
                    if (wait > 0) Thread.Sleep(wait);
                    if (stopped) break;
                    var samples = new short[Math.Min(160, audio.Length - frame * 160)];
                    for (int i = 0; i < samples.Length; i++) samples[i] = AudioConvert.ToShort(audio[frame * 160 + i]);
                    foreach (var sink in Sinks) sink.Receive(this, samples);
                }
            }
            catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: playback " + file + ": " + ex.Message); }
            streaming = false;
        }
    }

    public class MP3StreamPlayback : AudioPlayback { public MP3StreamPlayback(string file) : base(file) { } }
    public class WaveStreamPlayback : AudioPlayback { public WaveStreamPlayback(string file) : base(file) { } }
}
