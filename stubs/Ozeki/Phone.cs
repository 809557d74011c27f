// Stand-in for the Ozeki VoIP SIP SDK: the softphone and its phone lines. Instead of a SIP registrar and
// incoming INVITEs, a registered line watches a calls folder (env OZEKI_CALLS_DIR, default ./calls): a caller's
// WAV files <id>.wav or <id>.1.wav, <id>.2.wav, ... ring the line once their size is stable and the line is free.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ozeki.Media;

namespace Ozeki.VoIP
{
    internal sealed class SoftPhone : ISoftPhone
    {
        readonly List<PhoneLine> lines = new List<PhoneLine>();
        readonly List<CodecInfo> codecs = new List<CodecInfo>
        { new CodecInfo(0, "PCMU"), new CodecInfo(8, "PCMA"), new CodecInfo(3, "GSM"), new CodecInfo(9, "G722"), new CodecInfo(18, "G729") };

        public event EventHandler<VoIPEventArgs<IPhoneCall>> IncomingCall;
        public IEnumerable<CodecInfo> Codecs => codecs.Where(c => !c.Disabled).ToList();
        public void DisableCodec(int payloadType) { foreach (var c in codecs.Where(c => c.PayloadType == payloadType)) c.Disabled = true; }

        public IPhoneLine CreatePhoneLine(PhoneLineConfiguration config)
        {
            var line = new PhoneLine(this, config);
            lock (lines) lines.Add(line); return line;
        }

        public void RegisterPhoneLine(IPhoneLine line) => (line as PhoneLine)?.Register();
        public void UnregisterPhoneLine(IPhoneLine line) => (line as PhoneLine)?.Unregister();

        public IPhoneCall CreateCallObject(IPhoneLine line, string dialed)
        { var l = (PhoneLine)line; return l.Add(new PhoneCall(l, dialed, l.LiveCalls().FirstOrDefault(c => c.Incoming))); }

        public void Close()
        {
            PhoneLine[] all;
            lock (lines) { all = lines.ToArray(); lines.Clear(); }
            foreach (var line in all) line.Unregister();
        }

        internal void RaiseIncomingCall(PhoneCall call) => IncomingCall?.Invoke(this, new VoIPEventArgs<IPhoneCall>(call));
    }

    internal sealed class PhoneLine : IPhoneLine
    {
        static readonly Regex CallerFile = new Regex(@"^(.+?)(?:\.(\d+))?\.wav$", RegexOptions.IgnoreCase);
        readonly SoftPhone softPhone;
        readonly List<PhoneCall> calls = new List<PhoneCall>();
        readonly Dictionary<string, (long size, int stable)> seen = new Dictionary<string, (long, int)>();
        CancellationTokenSource watching;
        int registration; // bumped by Register/Unregister, so a late registration result of an old request is dropped

        /// <summary>
        /// Only the SIP account is taken from the configuration: the transport, NAT, SRTP and
        /// keep-alive settings have no effect in this stub, whereas the Ozeki SDK uses them to set
        /// up the line's connection.
        /// </summary>
        public PhoneLine(SoftPhone softPhone, PhoneLineConfiguration config) { this.softPhone = softPhone; SIPAccount = config.SIPAccount; }
        public event EventHandler<RegistrationStateChangedArgs> RegistrationStateChanged;
        public RegState RegState { get; private set; } = RegState.NotRegistered;
        public SIPAccount SIPAccount { get; }
        public IEnumerable<IPhoneCall> PhoneCalls => LiveCalls();
        internal string CallsDir { get; private set; }
        internal string Server => SIPAccount?.DomainHost;

        internal List<PhoneCall> LiveCalls() { lock (calls) return calls.Where(c => c.CallState != CallState.Completed).ToList(); }
        internal bool TransferRinging() => LiveCalls().Any(c => !c.Incoming && c.CallState == CallState.Ringing);
        internal PhoneCall Add(PhoneCall call) { lock (calls) { calls.RemoveAll(c => c.CallState == CallState.Completed); calls.Add(call); } return call; }

        public void Register()
        {
            int current = Interlocked.Increment(ref registration);
            Task.Run(async () => { await Task.Delay(100); if (current == registration) Registered(); });
        }

        void Registered()
        {
            // Registration succeeds after the fixed delay for any server name other than an empty
            // or blank one or "null", with no network traffic and no check of user name or
            // password, whereas a real SIP registrar can refuse the account.
            var args = string.IsNullOrWhiteSpace(Server) || Server == "null"
                ? new RegistrationStateChangedArgs(RegState.Error, 0, "No SIP server given", "The SIP account names no SIP server")
                : new RegistrationStateChangedArgs(RegState.RegistrationSucceeded, 200, "OK", null);
            if (args.State == RegState.RegistrationSucceeded) StartWatching();
            RegState = args.State;
            try { RegistrationStateChanged?.Invoke(this, args); }
            catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: RegistrationStateChanged handler: " + ex); }
        }

        public void Unregister()
        {
            Interlocked.Increment(ref registration);
            watching?.Cancel(); watching = null;
            RegState = RegState.NotRegistered;
            foreach (var call in LiveCalls()) call.HangUp();
        }

        public void Dispose() => Unregister();

        void StartWatching()
        {
            CallsDir = Path.GetFullPath(Environment.GetEnvironmentVariable("OZEKI_CALLS_DIR") is string dir && dir.Trim() != "" ? dir : "calls");
            Directory.CreateDirectory(Path.Combine(CallsDir, "done"));
            watching?.Cancel();
            var cts = watching = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    try { Poll(); } catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: calls folder: " + ex); }
                    try { await Task.Delay(250, cts.Token); } catch (OperationCanceledException) { }
                }
            });
        }

        /// <summary>Notes the callers' WAV files; rings for the first caller whose files are stable, if the line is free.</summary>
        void Poll()
        {
            var files = Directory.GetFiles(CallsDir, "*.wav")
                .Where(f => !f.EndsWith(".out.wav", StringComparison.OrdinalIgnoreCase) && CallerFile.IsMatch(Path.GetFileName(f))).ToList();
            foreach (var gone in seen.Keys.Except(files).ToList()) seen.Remove(gone);
            foreach (var f in files)
            {
                long size = new FileInfo(f).Length;
                seen[f] = seen.TryGetValue(f, out var s) && s.size == size ? (size, s.stable + 1) : (size, 0);
            }
            if (LiveCalls().Count > 0) return;
            var caller = files.GroupBy(f => CallerFile.Match(Path.GetFileName(f)).Groups[1].Value)
                .Where(g => g.All(f => seen[f].stable >= 2))
                .OrderBy(g => g.Min(f => File.GetLastWriteTimeUtc(f))).ThenBy(g => g.Key).FirstOrDefault();
            if (caller == null) return;

            var parts = new List<string>();
            foreach (var f in caller.OrderBy(f => CallerFile.Match(Path.GetFileName(f)).Groups[2].Value is string n && n != "" ? long.Parse(n) : 0))
            {
                string done = Path.Combine(CallsDir, "done", Path.GetFileName(f));
                File.Move(f, done, true);
                seen.Remove(f);
                parts.Add(done);
            }
            var call = Add(new PhoneCall(this, caller.Key, parts));
            try { softPhone.RaiseIncomingCall(call); }
            catch (Exception ex) { Trace.WriteLine("Ozeki stand-in: IncomingCall handler: " + ex); }
        }
    }
}
