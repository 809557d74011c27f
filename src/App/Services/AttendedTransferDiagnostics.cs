/*
 * Logs INVITE-related SIP traffic for two call legs by subscribing to a transport's trace events.
 * The caller leg is known by the Call-ID passed in at construction. The consultation leg's Call-ID
 * is taken from the first unknown outgoing INVITE whose request-URI user matches the target set by
 * WatchConsultation. That means WatchConsultation must be called before the consultation INVITE is
 * sent, or that leg is never recognized. Each handler classifies a message through IdentifyLeg,
 * ignores traffic from other calls, and shortens the SDP body to its media-relevant lines. Dispose
 * detaches the handlers and logs completion once.
 */
using SIPSorcery.SIP;
using System;
using System.Linq;

namespace ai_phone_service.Sip
{
    internal sealed class AttendedTransferDiagnostics : IDisposable
    {
        private readonly SIPTransport _transport;
        private readonly string _callerCallId;
        /// <summary>
        /// Guards the consultation fields and the disposed flag, which are shared by the event
        /// handlers, WatchConsultation and Dispose.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Stays null until the first matching outgoing INVITE and is never replaced afterwards, so
        /// a later INVITE to the same user with a new Call-ID is not treated as the consultation
        /// leg.
        /// </summary>
        private string _consultationCallId;
        private string _consultationTargetUser;
        private bool _disposed;

        public AttendedTransferDiagnostics(SIPTransport transport, string callerCallId)
        {
            _transport = transport;
            _callerCallId = callerCallId;

            _transport.SIPRequestOutTraceEvent += OnRequestOut;
            _transport.SIPRequestInTraceEvent += OnRequestIn;
            _transport.SIPResponseInTraceEvent += OnResponseIn;
            _transport.SIPResponseOutTraceEvent += OnResponseOut;

            Log("started; caller SIP Call-ID=" + callerCallId);
        }

        public void WatchConsultation(string targetUri)
        {
            try
            {
                lock (_sync)
                {
                    // Only the user part is kept, so the match in OnRequestOut ignores host and
                    // port; "sip:200@a" and "sip:200@b" both bind to user "200".
                    _consultationTargetUser = SIPURI.ParseSIPURI(targetUri).User;
                }

                Log("watching consultation INVITE to " + targetUri);
            }
            catch (Exception ex)
            {
                // A parse failure is only logged and leaves any previously stored target in place.
                Log("cannot identify consultation INVITE: " + ex.Message);
            }
        }

        private void OnRequestOut(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
        {
            try
            {
                var leg = IdentifyLeg(request.Header.CallId);
                // Only INVITEs on no known leg are candidates, so traffic on an already identified
                // leg skips this lock.
                if (leg == null && request.Method == SIPMethodsEnum.INVITE)
                {
                    lock (_sync)
                    {
                        // The user comparison ignores case, and the null check means only the
                        // first matching INVITE binds the consultation Call-ID.
                        if (_consultationCallId == null &&
                            _consultationTargetUser != null &&
                            string.Equals(request.URI.User, _consultationTargetUser, StringComparison.OrdinalIgnoreCase))
                        {
                            _consultationCallId = request.Header.CallId;
                            leg = "consultation";
                        }
                    }
                }

                // BYE, REFER and other methods are not logged on either leg.
                if (leg != null &&
                    (request.Method == SIPMethodsEnum.INVITE ||
                     request.Method == SIPMethodsEnum.ACK ||
                     request.Method == SIPMethodsEnum.CANCEL))
                {
                    Log(
                        $"{leg} SIP -> {remote}: {request.Method}, Call-ID={request.Header.CallId}, " +
                        $"CSeq={request.Header.CSeq}, SDP={DescribeSdp(request.Body)}");
                }
            }
            catch (Exception ex)
            {
                // Every handler swallows its own exceptions, so a trace or logging fault never
                // escapes into the transport raising the event.
                Log("request trace failed: " + ex.Message);
            }
        }

        private void OnRequestIn(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
        {
            try
            {
                var leg = IdentifyLeg(request.Header.CallId);
                // Incoming requests are logged only for INVITE, such as a re-INVITE from the far
                // end, not for ACK or CANCEL.
                if (leg != null && request.Method == SIPMethodsEnum.INVITE)
                {
                    Log(
                        $"{leg} SIP <- {remote}: INVITE, Call-ID={request.Header.CallId}, " +
                        $"CSeq={request.Header.CSeq}, SDP={DescribeSdp(request.Body)}");
                }
            }
            catch (Exception ex)
            {
                Log("incoming request trace failed: " + ex.Message);
            }
        }

        private void OnResponseIn(SIPEndPoint local, SIPEndPoint remote, SIPResponse response)
        {
            try
            {
                var leg = IdentifyLeg(response.Header.CallId);
                // Responses are selected by their CSeq method, so every provisional and final
                // reply to an INVITE is logged, while replies to BYE or REFER are skipped.
                if (leg != null && response.Header.CSeqMethod == SIPMethodsEnum.INVITE)
                {
                    Log(
                        $"{leg} SIP <- {remote}: {(int)response.Status} {response.Status}, " +
                        $"Call-ID={response.Header.CallId}, CSeq={response.Header.CSeq}, " +
                        $"Require={response.Header.Require ?? "none"}, RSeq={(response.Header.RSeq >= 0 ? response.Header.RSeq.ToString() : "none")}, " +
                        $"SDP={DescribeSdp(response.Body)}");
                }
            }
            catch (Exception ex)
            {
                Log("incoming response trace failed: " + ex.Message);
            }
        }

        private void OnResponseOut(SIPEndPoint local, SIPEndPoint remote, SIPResponse response)
        {
            try
            {
                var leg = IdentifyLeg(response.Header.CallId);
                if (leg != null && response.Header.CSeqMethod == SIPMethodsEnum.INVITE)
                {
                    Log(
                        $"{leg} SIP -> {remote}: {(int)response.Status} {response.Status}, " +
                        $"Call-ID={response.Header.CallId}, CSeq={response.Header.CSeq}, " +
                        $"SDP={DescribeSdp(response.Body)}");
                }
            }
            catch (Exception ex)
            {
                Log("outgoing response trace failed: " + ex.Message);
            }
        }

        private string IdentifyLeg(string callId)
        {
            // The caller Call-ID is readonly, so this check needs no lock; only the consultation
            // Call-ID can change.
            if (string.Equals(callId, _callerCallId, StringComparison.Ordinal))
            {
                return "caller";
            }

            lock (_sync)
            {
                return _consultationCallId != null &&
                       string.Equals(callId, _consultationCallId, StringComparison.Ordinal)
                    ? "consultation"
                    : null;
            }
        }

        /// <summary>
        /// Produces a one-line summary, e.g. lines "v=0", "c=IN IP4 x", "m=audio 4000 RTP/AVP 0"
        /// and "a=sendonly" become "c=IN IP4 x; m=audio 4000 RTP/AVP 0; a=sendonly".
        /// </summary>
        private static string DescribeSdp(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return "none";
            }

            var lines = body
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line =>
                    line.StartsWith("o=", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("c=", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("m=audio", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("a=rtpmap:", StringComparison.OrdinalIgnoreCase) ||
                    line.Equals("a=sendrecv", StringComparison.OrdinalIgnoreCase) ||
                    line.Equals("a=sendonly", StringComparison.OrdinalIgnoreCase) ||
                    line.Equals("a=recvonly", StringComparison.OrdinalIgnoreCase) ||
                    line.Equals("a=inactive", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // A non-blank body with no kept lines, such as one holding only "v=0" and "s=-", gives
            // "present (no audio fields)" rather than an empty string.
            return lines.Length == 0 ? "present (no audio fields)" : string.Join("; ", lines);
        }

        private void Log(string message)
        {
            Logging.Log("AttendedTransfer SIP trace: " + message, _callerCallId, LogType.System);
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Repeated Dispose calls return here, so handlers are removed only once and
                // "finished" is logged only once.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _transport.SIPRequestOutTraceEvent -= OnRequestOut;
                _transport.SIPRequestInTraceEvent -= OnRequestIn;
                _transport.SIPResponseInTraceEvent -= OnResponseIn;
                _transport.SIPResponseOutTraceEvent -= OnResponseOut;
            }

            Log("finished");
        }
    }
}
