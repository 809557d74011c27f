/*
 * Holds one call's state: its SIP user agent, conversation logs, call flags, and a plain-RTP media
 * session on ports 5000–5059. The session's audio source is a TTS queue and its sink is an ASR
 * decoder. Incoming audio RTP with a PCMU or PCMA payload sets the outgoing codec and goes to the
 * ASR sink. Other payloads are only logged. The RTCP no-activity watchdog is set to three minutes
 * at construction, again on each media start, and on audio packets until applied. Dispose tears
 * down the controller, audio, SIP and media, each step allowed to fail without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace ai_phone_service.Sip
{
    public class CallSession : IDisposable
    {
        public string CallId { get; }
        public SIPUserAgent UserAgent { get; }

        public VoIPMediaSession MediaSession { get; }

        public TtsAudioSource TtsSource { get; }
        public AsrAudioSink AsrSink { get; }

        public AIController? AiController { get; set; }

        // State
        private static readonly PortRange RtpPortRange = new PortRange(5000, 5059);
        /// <summary>
        /// 180000 ms is three minutes.
        /// </summary>
        private const int RtpNoActivityTimeoutMilliseconds = 180000;

        // Diagnostic RTP packet counters.
        private long _rawRtpPacketCount;
        private long _audioRtpPacketCount;
        /// <summary>
        /// Set once the watchdog value has been applied; until then every incoming audio packet
        /// retries the setup.
        /// </summary>
        private bool _rtpTimeoutConfigured;
        public bool IsInCall { get; set; }
        public bool IsTransferring { get; set; }
        public bool IsReceivingAudio { get; set; }
        public long AudioRtpPacketsReceived => Interlocked.Read(ref _audioRtpPacketCount);
        /// <summary>
        /// Session activity is just the IsInCall flag, which HangupAsync and Dispose clear.
        /// </summary>
        public bool IsSessionActive() => IsInCall;
        public string Caller { get; set; } = "";
        public string CallerDisplayName { get; set; } = "";
        public string Callee { get; set; } = "";
        public DateTime CallStartTime { get; set; } = DateTime.Now;
        public string TransferNumber { get; set; } = "";
        private DateTime _lastRawRtpLogUtc = DateTime.MinValue;

        /// <summary>
        /// Unlike the linear ledger, this list is appended to without a lock.
        /// </summary>
        public readonly List<CallLog> callLogs = new List<CallLog>();

        // Linear conversation ledger: preserves absolute call order across roles.
        public readonly List<CallLog> linearCallLogs = new List<CallLog>();
        private readonly object linearCallLogsLock = new object();

        private Action<short[]>? _onIncomingPcm;

        /// <summary>
        /// The setter removes the previous delegate from the ASR sink event before adding the new
        /// one. At most one delegate set through this property is attached at a time, and setting
        /// null only unsubscribes.
        /// </summary>
        public Action<short[]>? OnIncomingPcm
        {
            get => _onIncomingPcm;
            set
            {
                if (_onIncomingPcm != null)
                    AsrSink.OnPcmSamples -= _onIncomingPcm;

                _onIncomingPcm = value;

                if (_onIncomingPcm != null)
                    AsrSink.OnPcmSamples += _onIncomingPcm;
            }
        }
        /// <summary>
        /// Blank or whitespace text is skipped; the action is stored by its enum name.
        /// </summary>
        public void AddCallLog(string text, Action action)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            callLogs.Add(new CallLog
            {
                caller_number = Caller,
                text = text,
                action = action.ToString()
            });
        }

        public void AddLinearCallLog(string text, Action action)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            lock (linearCallLogsLock)
            {
                linearCallLogs.Add(new CallLog
                {
                    caller_number = Caller,
                    text = text,
                    action = action.ToString()
                });
            }
        }

        /// <summary>
        /// Copies under the same lock as appends, so callers can enumerate the copy while other
        /// threads keep adding.
        /// </summary>
        public CallLog[] GetLinearCallLogsSnapshot()
        {
            lock (linearCallLogsLock)
            {
                return linearCallLogs.ToArray();
            }
        }

        public CallSession(string callId, SIPUserAgent ua)
        {
            CallId = callId;
            UserAgent = ua;

            // 1. TTS audio source.
            TtsSource = new TtsAudioSource();

            // 2. ASR sink = packet decoding/event gateway, media transcoding engine değil.
            AsrSink = new AsrAudioSink();
            // The same call id tags the log lines of both audio components.
            AsrSink.LogId = callId;
            TtsSource.LogId = callId;

            // 3. Media endpoints.
            var mediaEndPoint = new MediaEndPoints
            {
                AudioSource = TtsSource,
                AudioSink = AsrSink
            };

            // 4. VoIPMediaSession, pacing ve encoding'i yapar
            MediaSession = new VoIPMediaSession(new VoIPMediaSessionConfig
            {
                MediaEndPoint = mediaEndPoint,
                RtpPortRange = RtpPortRange,
                // SRTP disabled; plain RTP only.
                RtpSecureMediaOption = RtpSecureMediaOptionEnum.None,

            });
            Logging.Log("RTP port range locked to 5000-5059; SRTP disabled", CallId, LogType.System);

            // Behind NAT the RTP source may differ from the signalled endpoint;
            // accept RTP from any source.
            MediaSession.AcceptRtpFromAny = true;
            // The RTCP session may not exist yet here. The OnStarted subscription and the RTP
            // handler retry the setup later.
            ConfigureRtpNoActivityTimeout();
            MediaSession.OnStarted += ConfigureRtpNoActivityTimeout;

            MediaSession.OnRtpPacketReceived += OnRtpPacketReceived;

            MediaSession.OnTimeout += (mediaType) =>
            {
                if (mediaType == SDPMediaTypesEnum.audio)
                    Logging.Log("RTP timeout: no incoming audio RTP/RTCP received",
                                CallId, LogType.System);
            };
        }

        /// <summary>
        /// Reapplies the timeout on every call while an RTCP session exists, but logs it only once.
        /// Errors are logged, not thrown.
        /// </summary>
        private void ConfigureRtpNoActivityTimeout()
        {
            // Give the RTP no-activity watchdog a bounded multi-minute limit.
            try
            {
                if (MediaSession.AudioRtcpSession != null)
                {
                    MediaSession.AudioRtcpSession.NoActivityTimeoutMilliseconds =
                        RtpNoActivityTimeoutMilliseconds;
                    if (!_rtpTimeoutConfigured)
                    {
                        _rtpTimeoutConfigured = true;
                        Logging.Log($"RTP no-activity timeout set to {RtpNoActivityTimeoutMilliseconds} ms",
                                    CallId, LogType.System);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log("Could not configure RTP no-activity timeout: " + ex.Message,
                            CallId, LogType.Error);
            }
        }

        public void SendPcmToRemote(short[] pcm8k)
        {
            TtsSource.EnqueuePcm(pcm8k);
        }

        public void ClearOutboundAudio()
        {
            TtsSource.Clear();
        }

        private void OnRtpPacketReceived(System.Net.IPEndPoint remoteEndPoint, SDPMediaTypesEnum mediaType, RTPPacket rtpPacket)
        {
            if (mediaType != SDPMediaTypesEnum.audio)
                return;

            // Empty packets must not affect ASR diagnostics or silence counters.
            if (rtpPacket?.Payload == null || rtpPacket.Payload.Length == 0)
                return;

            // Interlocked because this callback may run on a different thread from readers of
            // AudioRtpPacketsReceived.
            Interlocked.Increment(ref _audioRtpPacketCount);

            // Re-arm if the RTCP session was not available earlier.
            if (!_rtpTimeoutConfigured)
                ConfigureRtpNoActivityTimeout();

            int payloadID = rtpPacket.Header.PayloadType;

            // Raw PCMU/PCMA only.
            if (payloadID == (int)SDPWellKnownMediaFormatsEnum.PCMU ||
                payloadID == (int)SDPWellKnownMediaFormatsEnum.PCMA)
            {
                // Only PCMU/PCMA packets raise this count. Unsupported payloads are logged with
                // the current count and do not increment it.
                _rawRtpPacketCount++;
                LogRawRtpProgress(remoteEndPoint, payloadID, rtpPacket.Payload.Length);
                // The outgoing TTS codec follows the payload type the remote side is sending.
                TtsSource.AlignToRemotePayload(payloadID);
                AsrSink.ProcessRtpPayload(payloadID, rtpPacket.Payload, "raw-rtp");
                return;
            }

            // Received-but-unsupported payloads remain visible in diagnostics,
            // but deliberately do not enter the raw G.711 sink.
            LogRawRtpProgress(remoteEndPoint, payloadID, rtpPacket.Payload.Length);
        }

        private void LogRawRtpProgress(System.Net.IPEndPoint remoteEndPoint,
                                       int payloadID,
                                       int payloadBytes)
        {
            // After the first packets, log at most once every five seconds.
            var now = DateTime.UtcNow;
            // The first PCMU/PCMA packet always logs. After that a line is written only when five
            // seconds have passed since the last one. While the count is 0 or 1, every unsupported
            // packet is logged, because the throttle does not apply yet.
            if (_rawRtpPacketCount > 1 && (now - _lastRawRtpLogUtc).TotalSeconds < 5.0)
                return;
            _lastRawRtpLogUtc = now;

            Logging.Log(
                $"Raw RTP received: from={remoteEndPoint}, payload={payloadID}, bytes={payloadBytes}, packets={_rawRtpPacketCount}",
                CallId,
                LogType.System);
        }

        public Task HangupAsync()
        {
            // Cleared before the BYE, so IsSessionActive checks elsewhere see the call as ended
            // even if Hangup throws.
            IsInCall = false;

            try
            {
                UserAgent.Hangup();   // dialogue varsa gerçek SIP BYE
            }
            catch
            {
                // Hangup errors are ignored.
            }

            return Task.CompletedTask;
        }              


        /// <summary>
        /// Runs in order: mark the call ended, detach the PCM handler, dispose the controller,
        /// flush and close TTS and ASR, hang up, close media, close the user agent. Each step has
        /// its own try so one failure does not skip the rest. The close tasks are waited on
        /// synchronously.
        /// </summary>
        public void Dispose()
        {
            IsInCall = false;
            OnIncomingPcm = null;

            try { AiController?.Dispose(); } catch { }
            AiController = null;

            try { TtsSource.Clear(); } catch { }
            try { TtsSource.CloseAudio().GetAwaiter().GetResult(); } catch { }
            try { AsrSink.CloseAudioSink().GetAwaiter().GetResult(); } catch { }

            // SIP/RTP cleanup is best-effort.
            try { UserAgent.Hangup(); } catch { }
            try { MediaSession.Close("disposed"); } catch { }
            try { UserAgent.Close(); } catch { }


        }
    }

}
