// Stand-in for the Ozeki VoIP SIP SDK: a phone call. Instead of SIP dialogs and RTP, an incoming call plays
// a simulated caller (its WAV files, spoken in turn, then silence) in 20 ms real-time ticks, writes what the
// program sent to the caller into <id>.out.wav and every event into <id>.events.txt in the calls folder.
// An outgoing call (transfer target) answers, is busy or never answers, as <calls>/targets.txt says.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ozeki.Media;

namespace Ozeki.VoIP
{
#pragma warning disable CS0067 // transfer/call type/forwarding/redirect events are declared for the callers but never happen here
    internal sealed class PhoneCall : IPhoneCall
    {
        const int TickMs = 20, QuietToSpeak = 75, QuietToHangUp = 200, WaitWithoutSpeech = 600; // in ticks: 1.5 s, 4 s, 12 s
        readonly PhoneLine line;
        readonly PhoneCall owner;          // outgoing: the incoming call whose event file gets this call's events
        readonly string id;                // incoming: caller id; outgoing: dialed target
        readonly List<string> parts;       // incoming: the caller's WAV files, in order
        readonly string logFile;
        readonly object gate = new object(), logGate = new object();
        readonly List<PhoneCallAudioReceiver> receivers = new List<PhoneCallAudioReceiver>();
        readonly Dictionary<object, Queue<short>> outgoing = new Dictionary<object, Queue<short>>(); // 8 kHz, per source
        Task events = Task.CompletedTask;  // CallStateChanged events are raised in order, off the caller's thread
        CallState state;
        volatile bool onHold, leaving;

        // the simulated caller (touched by the media loop only)
        readonly Dictionary<int, float[]> partAudio = new Dictionary<int, float[]>();
        string part;                       // the part being said, or null
        int nextPart, partTick, partTicks, quietTicks;
        long since; bool heard;            // tick the caller last finished; program speech heard since then

        public PhoneCall(PhoneLine line, string callerId, List<string> parts)
        {
            this.line = line; id = callerId; this.parts = parts; Incoming = true; state = CallState.Ringing;
            DialInfo = new DialInfo(callerId, line.SIPAccount.UserName, line.Server);
            logFile = Path.Combine(line.CallsDir, callerId + ".events.txt");
            File.WriteAllText(logFile, "");
            Log("ringing");
        }

        public PhoneCall(PhoneLine line, string target, PhoneCall owner)
        {
            this.line = line; id = target; this.owner = owner; state = CallState.Setup;
            DialInfo = new DialInfo(line.SIPAccount.UserName, target, line.Server);
        }

        public event EventHandler<CallStateChangedArgs> CallStateChanged;
        public event EventHandler<VoIPEventArgs<TransferState>> TransferStateChanged;
        public event EventHandler<CallTypeEventArgs> CallTypeChanged;
        public event EventHandler<DiversionInfo> Forwarding;
        public event EventHandler<RedirectionInfo> Redirected;
        public DialInfo DialInfo { get; }
        public CallState CallState { get { lock (gate) return state; } }
        internal bool Incoming { get; }

        internal void Log(string text)
        {
            if (owner != null) { owner.Log(text); return; }
            if (logFile == null) return;
            lock (logGate)
            {
                try { File.AppendAllText(logFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine); }
                catch (IOException ex) { Trace.WriteLine("Ozeki stand-in: event file: " + ex.Message); }
            }
        }

        /// <summary>Moves to a state (if allowed from the current one), writes the event line and raises CallStateChanged.</summary>
        bool Change(CallState to, string log, Func<CallState, bool> when = null, int code = 200, string reason = "OK", string error = null)
        {
            lock (gate)
            {
                if (state == CallState.Completed || state == to || (when != null && !when(state))) return false;
                state = to;
                if (to == CallState.Completed) leaving = true;
                if (log != null) Log(log);
                if (to == CallState.Completed && Incoming) Log("call ended");
                var args = new CallStateChangedArgs(to, code, reason, error);
                events = events.ContinueWith(_ =>
                {
                    try { CallStateChanged?.Invoke(this, args); }
                    catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: CallStateChanged handler: " + ex); }
                }, TaskScheduler.Default);
                return true;
            }
        }

        static void Later(int ms, Action action) =>
            Task.Delay(ms).ContinueWith(_ => { try { action(); } catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: " + ex); } });

        public void Answer()
        {
            if (Change(CallState.Answered, "answered", s => Incoming && s == CallState.Ringing))
                new Thread(MediaLoop) { IsBackground = true, Name = "Ozeki stand-in call " + id }.Start();
        }

        public void Reject() => Change(CallState.Completed, "rejected", s => Incoming && s == CallState.Ringing, 603, "Decline");

        public void HangUp()
        {
            lock (gate)
                Change(CallState.Completed, Incoming ? "hung up by the program"
                    : state == CallState.Ringing ? "call to " + id + " not answered"
                    : state == CallState.Answered || state == CallState.InCall ? "call to " + id + " hung up" : null);
        }

        /// <summary>
        /// Only sets a flag that pauses the simulated caller, and writes a log line. Nothing is
        /// signalled to the other side, whereas the Ozeki SDK puts the call on hold over SIP.
        /// </summary>
        public void Hold() { if (CallState != CallState.Completed) { onHold = true; Log("hold"); } }
        public void Unhold() { if (CallState != CallState.Completed) { onHold = false; Log("unhold"); } }

        /// <summary>
        /// No SIP REFER is sent and TransferStateChanged never fires. The call just ends 500 ms
        /// later, whereas the Ozeki SDK hands the call to the target and reports the transfer's
        /// progress through that event.
        /// </summary>
        public void BlindTransfer(string target)
        {
            if (CallState == CallState.Completed) return;
            leaving = true;
            Log("blind transfer to " + target);
            Later(500, () => Change(CallState.Completed, null));
        }

        /// <summary>
        /// Both calls are simply ended and nothing connects the caller to the other call, unlike an
        /// attended transfer in the Ozeki SDK.
        /// </summary>
        public void AttendedTransfer(IPhoneCall other)
        {
            if (CallState == CallState.Completed) return;
            leaving = true;
            Log("attended transfer to " + ((other as PhoneCall)?.id ?? other?.DialInfo?.Dialed));
            (other as PhoneCall)?.Change(CallState.Completed, null);
            Change(CallState.Completed, null);
        }

        /// <summary>Dials an outgoing call: a target listed in targets.txt answers after ~1 s, "busy" ones are busy,
        /// any other target never answers.</summary>
        public bool Start()
        {
            if (!Change(CallState.Ringing, "call to " + id, s => !Incoming && s == CallState.Setup)) return false;
            string targets = Path.Combine(line.CallsDir ?? ".", "targets.txt");
            foreach (string entry in File.Exists(targets) ? File.ReadAllLines(targets) : new string[0])
            {
                var words = entry.Split((char[])null, StringSplitOptions.RemoveEmptyEntries); // "<target>" or "<target> busy"
                bool busy = words.Length > 1 && words[^1].Equals("busy", StringComparison.OrdinalIgnoreCase);
                if (string.Join(" ", busy ? words[..^1] : words) != id.Trim()) continue;
                Later(1000, () =>
                {
                    if (busy && Change(CallState.Busy, "call to " + id + " busy", s => s == CallState.Ringing, 486, "Busy Here", "Busy"))
                        Change(CallState.Completed, null);
                    else if (!busy && Change(CallState.Answered, "call to " + id + " answered", s => s == CallState.Ringing))
                        Later(50, () => Change(CallState.InCall, null, s => s == CallState.Answered));
                });
                break;
            }
            return true;
        }

        internal void AddReceiver(PhoneCallAudioReceiver r) { lock (receivers) if (!receivers.Contains(r)) receivers.Add(r); }
        internal void RemoveReceiver(PhoneCallAudioReceiver r) { lock (receivers) receivers.Remove(r); }

        /// <summary>The program's audio (8 kHz mono) for the caller: queued per source, mixed when drained.</summary>
        internal void Send(object source, short[] samples8k)
        {
            if (CallState == CallState.Completed) return;
            lock (outgoing)
            {
                if (!outgoing.TryGetValue(source, out var queue)) outgoing[source] = queue = new Queue<short>();
                foreach (short s in samples8k) queue.Enqueue(s);
            }
        }

        short[] Drain(out bool empty)
        {
            var mix = new int[160];
            lock (outgoing)
            {
                empty = outgoing.Count == 0;
                foreach (var pair in outgoing.ToList())
                {
                    for (int i = 0; i < mix.Length && pair.Value.Count > 0; i++) mix[i] += pair.Value.Dequeue();
                    if (pair.Value.Count == 0) outgoing.Remove(pair.Key);
                }
            }
            return mix.Select(v => (short)Math.Clamp(v, short.MinValue, short.MaxValue)).ToArray();
        }

        /// <summary>20 ms ticks from the answer to the end: what the caller hears goes to out.wav, what the caller says to the recorders.</summary>
        void MediaLoop()
        {
            try
            {
                using var writer = new NAudio.Wave.WaveFileWriter(Path.Combine(line.CallsDir, id + ".out.wav"), new NAudio.Wave.WaveFormat(8000, 16, 1));
                var clock = Stopwatch.StartNew();
                for (long tick = 0; CallState != CallState.Completed; tick++)
                {
                    int wait = (int)(tick * TickMs - clock.ElapsedMilliseconds);
                    if (wait > 0) Thread.Sleep(wait);
                    if (CallState == CallState.Answered && clock.ElapsedMilliseconds >= 50) Change(CallState.InCall, null, s => s == CallState.Answered);
                    if (CallState == CallState.Completed) break;
                    short[] frame = Drain(out bool empty);
                    var bytes = new byte[frame.Length * 2];
                    Buffer.BlockCopy(frame, 0, bytes, 0, bytes.Length);
                    writer.Write(bytes, 0, bytes.Length);
                    if (tick % 50 == 0) writer.Flush();
                    if (CallState == CallState.InCall) CallerTick(tick, frame, empty);
                }
            }
            catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: media loop of " + id + ": " + ex); }
        }

        void CallerTick(long tick, short[] heardFrame, bool empty)
        {
            quietTicks = empty && !onHold && !line.TransferRinging() ? quietTicks + 1 : 0; // waiting is not quiet
            if (part == null)
            {
                if (Math.Sqrt(heardFrame.Average(s => (s / 32768.0) * (s / 32768.0))) > 0.01) heard = true;
                bool last = nextPart >= parts.Count;
                if (!leaving && !onHold && !line.TransferRinging() && (heard || tick - since >= WaitWithoutSpeech)
                    && quietTicks >= (last ? QuietToHangUp : QuietToSpeak))
                {
                    if (last) { Change(CallState.Completed, "caller hung up"); return; }
                    part = parts[nextPart++];
                    partTick = 0;
                    partAudio.Clear();
                    partTicks = (PartAudio(8000).Length + 159) / 160;
                    Log("caller says " + Path.GetFileName(part));
                }
            }
            List<WaveStreamRecorder> recorders;
            lock (receivers)
                recorders = receivers.SelectMany(r => r.Sinks).OfType<WaveStreamRecorder>().Where(r => r.IsRecording).Distinct().ToList();
            foreach (var recorder in recorders)
            {
                int rate = recorder.Format.SampleRate, from = (int)((long)partTick * rate / 50), to = (int)((long)(partTick + 1) * rate / 50);
                var samples = new float[to - from];
                if (part != null)
                {
                    var audio = PartAudio(rate);
                    if (from < audio.Length) Array.Copy(audio, from, samples, 0, Math.Min(samples.Length, audio.Length - from));
                }
                try { recorder.Deliver(samples); }
                catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: DataReceived handler: " + ex); }
            }
            if (part != null && ++partTick >= partTicks) { part = null; since = tick; heard = false; }
        }

        float[] PartAudio(int rate)
        {
            if (!partAudio.TryGetValue(rate, out var audio))
            {
                try { audio = AudioConvert.LoadMono(part, rate); }
                catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: caller file " + part + ": " + ex.Message); audio = new float[0]; }
                partAudio[rate] = audio;
            }
            return audio;
        }
    }
#pragma warning restore CS0067
}
