// Stand-in for the Ozeki VoIP SIP SDK: the public VoIP surface the programs call (accounts, lines, calls,
// states, event args, call audio sender/receiver). No SIP is spoken: the softphone behind it (Phone.cs, Call.cs)
// plays the phone network from a calls folder of WAV files.
using System;
using System.Collections.Generic;
using Ozeki.Common;
using Ozeki.Media;
using Ozeki.Network;

namespace Ozeki.VoIP
{
    public enum CallState { Setup, Ringing, Answered, InCall, Completed, Busy, RequestFailure, ServerFailure, GlobalFailure, Cancelled, Redirected, Missed, Error }
    public enum RegState { NotRegistered, RegistrationRequested, RegistrationSucceeded, Error }
    public enum TransferState { Created, Initiated, Accepted, Ringing, Completed, Failed }
    public enum KeepAliveMode { None, Rfc5626, SIPOptions }

    public class CallStateChangedArgs : EventArgs
    {
        public CallStateChangedArgs(CallState state, int statusCode, string reason, string error)
        { State = state; StatusCode = statusCode; Reason = reason; Error = error ?? "None"; }
        public CallState State { get; }
        public int StatusCode { get; }
        public string Reason { get; }
        public string Error { get; } // a text, never null
    }

    public class RegistrationStateChangedArgs : EventArgs
    {
        public RegistrationStateChangedArgs(RegState state, int statusCode, string reasonPhrase, string error)
        { State = state; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Error = error ?? "None"; }
        public RegState State { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Error { get; }
    }

    public class CallTypeEventArgs : EventArgs { }
    public class DiversionInfo : EventArgs { }
    public class RedirectionInfo : EventArgs { }

    public class SIPAddress
    {
        readonly string text;
        internal SIPAddress(string user, string host) { text = "sip:" + user + "@" + host; }
        public override string ToString() => text;
    }

    public class DialInfo
    {
        internal DialInfo(string caller, string dialed, string host)
        {
            CallerID = CallerDisplay = caller; Dialed = DialedString = dialed;
            SIPCallerID = new SIPAddress(caller, host); SIPDialed = new SIPAddress(dialed, host);
        }
        public string CallerID { get; }
        public string CallerDisplay { get; }
        public string Dialed { get; }
        public string DialedString { get; }
        public SIPAddress SIPCallerID { get; }
        public SIPAddress SIPDialed { get; }
    }

    public class SIPAccount
    {
        public SIPAccount(bool registrationRequired, string displayName, string userName, string registerName, string password, string domainHost, int port)
        { DisplayName = displayName; UserName = userName; RegisterName = registerName; Password = password; DomainHost = domainHost; DomainServerPort = port; }
        public SIPAccount(bool registrationRequired, string displayName, string userName, string registerName, string password, string domainHost, string outboundProxy)
            : this(registrationRequired, displayName, userName, registerName, password, domainHost, 5060) { OutboundProxy = outboundProxy; }
        public string DisplayName { get; set; }
        public string UserName { get; }
        public string RegisterName { get; }
        public string Password { get; }
        public string DomainHost { get; }
        public int DomainServerPort { get; }
        public string OutboundProxy { get; }
    }

    public class PhoneLineConfiguration
    {
        public PhoneLineConfiguration(SIPAccount account) { SIPAccount = account; }
        public SIPAccount SIPAccount { get; }
        public NatConfiguration NatConfig { get; set; } = new NatConfiguration(NatTraversalMethod.NONE);
        public TransportType TransportType { get; set; } = TransportType.Udp;
        public SRTPMode SRTPMode { get; set; } = SRTPMode.None;
        public KeepAliveMode KeepAliveMode { get; set; } = KeepAliveMode.None;
        public int KeepAliveInterval { get; set; }
    }

    public interface ISoftPhone
    {
        event EventHandler<VoIPEventArgs<IPhoneCall>> IncomingCall;
        IEnumerable<CodecInfo> Codecs { get; }
        void DisableCodec(int payloadType);
        IPhoneLine CreatePhoneLine(PhoneLineConfiguration config);
        void RegisterPhoneLine(IPhoneLine line);
        void UnregisterPhoneLine(IPhoneLine line);
        IPhoneCall CreateCallObject(IPhoneLine line, string dialed);
        void Close();
    }

    public interface IPhoneLine : IDisposable
    {
        event EventHandler<RegistrationStateChangedArgs> RegistrationStateChanged;
        RegState RegState { get; }
        SIPAccount SIPAccount { get; }
        IEnumerable<IPhoneCall> PhoneCalls { get; }
    }

    public interface IOzPhoneCall { CallState CallState { get; } }

    public interface IPhoneCall : IOzPhoneCall
    {
        event EventHandler<CallStateChangedArgs> CallStateChanged;
        event EventHandler<VoIPEventArgs<TransferState>> TransferStateChanged;
        event EventHandler<CallTypeEventArgs> CallTypeChanged;
        event EventHandler<DiversionInfo> Forwarding;
        event EventHandler<RedirectionInfo> Redirected;
        DialInfo DialInfo { get; }
        bool Start();
        void Answer();
        void Reject();
        void HangUp();
        void Hold();
        void Unhold();
        void BlindTransfer(string target);
        void AttendedTransfer(IPhoneCall other);
    }

    public static class SoftPhoneFactory
    {
        /// <summary>
        /// The port range and user agent are ignored and no port is opened in this stub; the Ozeki
        /// SDK uses the range for the softphone's network ports.
        /// </summary>
        public static ISoftPhone CreateSoftPhone(int minPort, int maxPort, string userAgent) => new SoftPhone();
    }

    /// <summary>Sends the program's audio into the attached call (playbacks via MediaConnector, or OnDataReceived).</summary>
    public class PhoneCallAudioSender : AudioSink, IMediaReceiver<AudioData, AudioFormat>
    {
        volatile PhoneCall call;
        internal PhoneCall Call => call;
        public void AttachToCall(IOzPhoneCall phoneCall) => call = phoneCall as PhoneCall;
        public void Detach() => call = null;
        internal override void Receive(object source, short[] samples8k) => call?.Send(source, samples8k);
        public void OnDataReceived(object sender, AudioData data)
        {
            if (data?.Data != null) call?.Send(sender ?? this, AudioConvert.To8kMono(data.Format ?? new AudioFormat(), data.Data));
        }
        public override void Dispose() => Detach();
    }

    /// <summary>Hands the caller's audio of the attached call to the connected sinks (recorders).</summary>
    public class PhoneCallAudioReceiver : AudioSource
    {
        PhoneCall call;
        public void AttachToCall(IOzPhoneCall phoneCall) { Detach(); call = phoneCall as PhoneCall; call?.AddReceiver(this); }
        public void Detach() { call?.RemoveReceiver(this); call = null; }
        public override void Dispose() => Detach();
    }
}
