// Stand-in for the Azure Speech SDK (Microsoft.CognitiveServices.Speech), using the tone code instead of speech:
// continuous recognition really decodes the tone code from the audio input as it arrives. Called members only.
// Phrases: a loud run of 30 ms or more starts one, 0.5 s of silence ends it (then Recognized); while it is
// spoken, Recognizing reports the text decoded so far each time a tone ends (about every 0.1 s).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public enum ResultReason { NoMatch, Canceled, RecognizingSpeech, RecognizedSpeech, SynthesizingAudioCompleted }
    public enum CancellationReason { Error = 1, EndOfStream = 2 }
    public enum CancellationErrorCode { NoError, RuntimeError }

    public sealed class SpeechRecognitionResult
    {
        internal SpeechRecognitionResult(string text, ResultReason reason) { Text = text; Reason = reason; }
        public string Text { get; }
        public ResultReason Reason { get; }
    }

    public class SessionEventArgs : EventArgs { }

    public class SpeechRecognitionEventArgs : SessionEventArgs
    {
        internal SpeechRecognitionEventArgs(SpeechRecognitionResult result) { Result = result; }
        public SpeechRecognitionResult Result { get; }
    }

    public sealed class SpeechRecognitionCanceledEventArgs : SpeechRecognitionEventArgs
    {
        internal SpeechRecognitionCanceledEventArgs(CancellationReason reason, CancellationErrorCode code, string details)
            : base(new SpeechRecognitionResult("", ResultReason.Canceled)) { Reason = reason; ErrorCode = code; ErrorDetails = details; }
        public CancellationReason Reason { get; }
        public CancellationErrorCode ErrorCode { get; }
        public string ErrorDetails { get; }
    }

    public sealed class SpeechRecognizer : IDisposable
    {
        const float Threshold = 0.01f;          // frame RMS that counts as sound (as ToneCode.Decode's floor)
        const int FrameMs = 5, MinToneMs = 30, EndSilenceMs = 500;

        readonly AudioConfig audio;
        readonly object gate = new object();
        readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread loop;
        volatile bool stopping, disposed;

        // decoding state, used by the loop thread only
        int rate, frame;
        readonly List<float> carry = new List<float>(), run = new List<float>();
        List<float> phrase;                     // null while no phrase is pending
        int silentFrames, cut;                  // cut: where the text reported by Recognizing ends
        bool toneOpen;
        string partial = "";

        public SpeechRecognizer(SpeechConfig speechConfig, AudioConfig audioConfig) =>
            audio = audioConfig ?? throw new ArgumentNullException(nameof(audioConfig), "the stand-in has no microphone");

        public event EventHandler<SpeechRecognitionEventArgs> Recognizing;
        public event EventHandler<SpeechRecognitionEventArgs> Recognized;
        public event EventHandler<SpeechRecognitionCanceledEventArgs> Canceled;
        public event EventHandler<SessionEventArgs> SessionStopped;

        public Task StartContinuousRecognitionAsync()
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(SpeechRecognizer));
                if (loop == null) (loop = new Thread(Run) { IsBackground = true, Name = "SpeechRecognizer (tone code)" }).Start();
            }
            return Task.CompletedTask;
        }

        /// <summary>Decodes what was already pushed, raises Recognized for a pending phrase, then stops. Safe to call
        /// twice and from the recognizer's own event handlers (then it does not wait for itself).</summary>
        public Task StopContinuousRecognitionAsync()
        {
            lock (gate) { if (loop == null) return Task.CompletedTask; stopping = true; }
            return Thread.CurrentThread == loop ? Task.CompletedTask : done.Task;
        }

        public void Dispose()
        {
            lock (gate) { if (disposed) return; disposed = stopping = true; }   // no more events, and stop
            if (loop != null && Thread.CurrentThread != loop) loop.Join(1000);
        }

        void Run()
        {
            try
            {
                if (audio.FileSamples != null)
                {
                    Begin(audio.FileSampleRate);
                    var samples = audio.FileSamples;
                    for (int at = 0, step = Math.Max(1, rate / 10); at < samples.Length && !stopping; at += step)
                        Feed(samples, at, Math.Min(step, samples.Length - at));
                }
                else
                {
                    Begin(PushAudioInputStream.SampleRate);
                    for (bool ended = false; !ended;)
                    {
                        bool stop = stopping;   // read first, so audio pushed before the stop is still decoded
                        var chunk = audio.Stream.Take(stop ? 0 : 50, out ended);
                        Feed(chunk, 0, chunk.Length);
                        if (stop) break;
                    }
                }
                EndPhrase();                    // the end of the input ends the session (SessionStopped, no Canceled)
            }
            catch (Exception ex)
            {
                Raise(Canceled, new SpeechRecognitionCanceledEventArgs(CancellationReason.Error, CancellationErrorCode.RuntimeError, ex.Message));
            }
            finally
            {
                Raise(SessionStopped, new SessionEventArgs());
                done.TrySetResult(true);
            }
        }

        void Begin(int sampleRate) { rate = sampleRate; frame = Math.Max(1, rate * FrameMs / 1000); }

        void Feed(float[] samples, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                carry.Add(samples[i]);
                if (carry.Count == frame) { Frame(carry); carry.Clear(); }
            }
        }

        void Frame(List<float> f)
        {
            double sum = 0;
            foreach (float x in f) sum += x * x;
            bool loud = Math.Sqrt(sum / f.Count) >= Threshold;
            if (phrase == null)
            {
                if (!loud) { run.Clear(); return; }
                run.AddRange(f);                // a phrase starts with a sound long enough to be a tone
                if (run.Count < MinToneMs / FrameMs * frame) return;
                phrase = new List<float>(run);
                run.Clear();
                (partial, cut, silentFrames, toneOpen) = ("", 0, 0, true);
                return;
            }
            phrase.AddRange(f);
            if (loud) { silentFrames = 0; toneOpen = true; return; }
            silentFrames++;
            if (toneOpen)
            {
                toneOpen = false;               // a tone has just ended: decode what came since the last one
                string more = ToneCode.Decode(phrase.GetRange(cut, phrase.Count - cut).ToArray(), rate).Replace('\n', ' ');
                cut = phrase.Count;
                if (more.Length > 0)
                {
                    partial += more;
                    Raise(Recognizing, new SpeechRecognitionEventArgs(new SpeechRecognitionResult(partial, ResultReason.RecognizingSpeech)));
                }
            }
            if (silentFrames * FrameMs >= EndSilenceMs) EndPhrase();
        }

        void EndPhrase()
        {
            if (phrase == null) return;
            string text = string.Join(" ", ToneCode.Decode(phrase.ToArray(), rate).Split('\n').Select(l => l.Trim()).Where(l => l != ""));
            (phrase, partial) = (null, "");
            Raise(Recognized, new SpeechRecognitionEventArgs(
                new SpeechRecognitionResult(text, text.Length > 0 ? ResultReason.RecognizedSpeech : ResultReason.NoMatch)));
        }

        void Raise<T>(EventHandler<T> handler, T args)
        {
            try { if (!disposed) handler?.Invoke(this, args); }
            catch (Exception ex) { Console.Error.WriteLine($"SpeechRecognizer stand-in: an event handler threw: {ex.Message}"); }
        }
    }
}
