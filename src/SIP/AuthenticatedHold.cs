/*
 * Sends an in-call hold or unhold re-INVITE through the session's user agent and follows it to the
 * end, answering a 401/407 Digest challenge if one comes back. It listens to the transport's
 * outgoing-request and incoming-response trace events for this Call-ID. Each INVITE numbered above
 * the dialogue's starting CSeq, each final INVITE response and each ACK is recorded in a
 * completion source keyed by CSeq. The main path then awaits them in order: the first request, its
 * final response and ACK, then after a challenge the retried request's response and ACK. All waits
 * share one timeout, and the handlers are detached in finally whatever the outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace ai_phone_service.Sip;

/// <summary>
/// Authenticated sendonly/sendrecv re-INVITE state machine.
///
/// In-call hold is in-dialog, so a 401/407 challenge is answered inside the dialogue:
///   re-INVITE N -> 401/407 -> ACK N -> re-INVITE N+1 with the same Call-ID,
/// same From/To tags and Digest credentials.
/// </summary>
internal static class AuthenticatedHold
{
    /// <summary>
    /// Continuations run asynchronously, so setting a result from inside a transport trace handler
    /// does not resume the waiting hold logic on that handler's thread.
    /// </summary>
    private static TaskCompletionSource<T> NewCompletion<T>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Returns true only when the last final response is 2xx and its ACK has been seen going out.
    /// For unhold, the SDP answer must also carry a usable audio line. Failures, timeouts and
    /// exceptions are all logged and return false instead of throwing.
    /// </summary>
    public static async Task<bool> SetAsync(
        CallSession session,
        SIPTransport transport,
        SIPEndPoint outboundProxy,
        bool onHold,
        string authUser,
        string authPassword,
        TimeSpan timeout)
    {
        var dialogue = session.UserAgent.Dialogue;
        // A null CallDescriptor marks an incoming leg and a non-null one a consultation leg. The
        // label prefixes every log line, and the same test later picks how a challenge is
        // answered.
        var action = (session.UserAgent.CallDescriptor is null ? "Incoming" : "Consultation") + " " + (onHold ? "hold" : "unhold");
        if (dialogue == null || !session.IsSessionActive())
        {
            Logging.Log(action + ": no active SIP dialogue", session.CallId, LogType.Error);
            return false;
        }

        var callId = dialogue.CallId;
        // CSeq snapshot taken before the re-INVITE. Only INVITEs numbered above it count as ours,
        // so earlier requests in the dialogue are ignored.
        var previousCSeq = dialogue.CSeq;
        var firstRequest = NewCompletion<(SIPRequest Request, SIPEndPoint Remote)>();
        var libraryRetryRequest = NewCompletion<(SIPRequest Request, SIPEndPoint Remote)>();
        // Both trace handlers and the main path use GetOrAdd on these maps. Whichever side reaches
        // a CSeq first creates its source, and the other finds the same one.
        var finalResponses = new ConcurrentDictionary<int, TaskCompletionSource<SIPResponse>>();
        var acks = new ConcurrentDictionary<int, TaskCompletionSource<bool>>();

        void OnRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
        {
            if (!string.Equals(request.Header.CallId, callId, StringComparison.Ordinal)) return;
            if (request.Method == SIPMethodsEnum.INVITE && request.Header.CSeq > previousCSeq)
            {
                // The sources are created before firstRequest completes, so the main path can
                // index both maps directly once it holds the request.
                finalResponses.GetOrAdd(request.Header.CSeq, _ => NewCompletion<SIPResponse>());
                acks.GetOrAdd(request.Header.CSeq, _ => NewCompletion<bool>());
                // Keeps the dialogue CSeq at least as high as anything sent, so later in-dialogue
                // requests are numbered past it.
                if (request.Header.CSeq > dialogue.CSeq) dialogue.CSeq = request.Header.CSeq;
                // The first matching INVITE fills firstRequest. A later one with a higher CSeq
                // fills libraryRetryRequest: first at CSeq 5, then a retry at 6. A retransmission
                // of 5 matches neither.
                if (!firstRequest.TrySetResult((request, remote)) &&
                    request.Header.CSeq > firstRequest.Task.Result.Request.Header.CSeq)
                    libraryRetryRequest.TrySetResult((request, remote));
            }
            else if (request.Method == SIPMethodsEnum.ACK)
            {
                // An ACK carries the CSeq of the INVITE it acknowledges, so this completes that
                // INVITE's ack source.
                acks.GetOrAdd(request.Header.CSeq, _ => NewCompletion<bool>()).TrySetResult(true);
            }
        }

        void OnResponse(SIPEndPoint local, SIPEndPoint remote, SIPResponse response)
        {
            if (!string.Equals(response.Header.CallId, callId, StringComparison.Ordinal)) return;
            // Provisional responses (below 200) and responses to other methods are dropped; only
            // final INVITE responses complete a source.
            if (response.Header.CSeqMethod != SIPMethodsEnum.INVITE || response.StatusCode < 200) return;
            finalResponses.GetOrAdd(response.Header.CSeq, _ => NewCompletion<SIPResponse>()).TrySetResult(response);
        }

        transport.SIPRequestOutTraceEvent += OnRequest;
        transport.SIPResponseInTraceEvent += OnResponse;
        // One token bounds the whole exchange, every wait included, rather than each step on its
        // own.
        using var deadline = new CancellationTokenSource(timeout);
        try
        {
            // Before unhold, a session without negotiated audio but with a local
            // audio track gets a fresh offer prepared first.
            if (!onHold && !session.MediaSession.HasAudio && session.MediaSession.AudioLocalTrack != null)
            {
                session.MediaSession.CreateOffer(null);
                Logging.Log(action + ": prepared inactive audio track so Unhold advances the SDP version",
                            callId, LogType.System);
            }

            // These calls send the re-INVITE. Its details are only visible through the trace
            // handlers, which is why those were attached first.
            if (onHold) session.UserAgent.PutOnHold();
            else session.UserAgent.TakeOffHold();

            var first = await firstRequest.Task.WaitAsync(deadline.Token);
            var request = first.Request;
            var remote = first.Remote;
            var response = await finalResponses[request.Header.CSeq].Task.WaitAsync(deadline.Token);
            var authenticatedRetry = false;

            if (response.Status == SIPResponseStatusCodesEnum.Unauthorised ||
                response.Status == SIPResponseStatusCodesEnum.ProxyAuthenticationRequired)
            {
                // In the dialogue the challenged INVITE must be acknowledged before the retry is
                // sent.
                await acks[request.Header.CSeq].Task.WaitAsync(deadline.Token);
                if (!session.IsSessionActive()) return false;

                SIPRequest authenticatedRequest;
                if (session.UserAgent.CallDescriptor != null)
                {
                    // Consultation: SIPSorcery sends its own Digest retry; observe it.
                    var retry = await libraryRetryRequest.Task.WaitAsync(deadline.Token);
                    authenticatedRequest = retry.Request;
                    Logging.Log($"{action}: observing SIPSorcery Digest retry; CSeq={authenticatedRequest.Header.CSeq}",
                                callId, LogType.System);
                }
                else
                {
                    // The session is checked again after the pause because the call may have ended
                    // meanwhile.
                    await Task.Delay(100, deadline.Token);
                    if (!session.IsSessionActive()) return false;
                    if (string.IsNullOrWhiteSpace(authUser) || string.IsNullOrWhiteSpace(authPassword) ||
                        response.Header.AuthenticationHeaders == null || response.Header.AuthenticationHeaders.Count == 0)
                    {
                        Logging.Log($"{action}: {response.StatusCode} challenge cannot be answered (credentials or challenge missing)",
                                    callId, LogType.Error);
                        return false;
                    }

                    // Copies the challenged request and adds credentials for the challenge
                    // headers. The dialogue CSeq is then raised to the copy's CSeq if that is
                    // higher.
                    authenticatedRequest = request.DuplicateAndAuthenticate(
                        response.Header.AuthenticationHeaders, authUser, authPassword);
                    if (authenticatedRequest.Header.CSeq > dialogue.CSeq) dialogue.CSeq = authenticatedRequest.Header.CSeq;
                    // Sources for the retry's CSeq are created before it is sent, so its response
                    // or ACK finds them whichever arrives first.
                    finalResponses.GetOrAdd(authenticatedRequest.Header.CSeq, _ => NewCompletion<SIPResponse>());
                    acks.GetOrAdd(authenticatedRequest.Header.CSeq, _ => NewCompletion<bool>());

                    Logging.Log($"{action}: {response.StatusCode} challenge, retrying re-INVITE with Digest; " +
                                $"CSeq={authenticatedRequest.Header.CSeq}", callId, LogType.System);
                    // Goes to the outbound proxy when one is given, otherwise to the endpoint the
                    // first request was sent to.
                    var retryTx = new UACInviteTransaction(transport, authenticatedRequest, outboundProxy ?? remote);
                    retryTx.SendInviteRequest();
                }
                response = await finalResponses[authenticatedRequest.Header.CSeq].Task.WaitAsync(deadline.Token);
                authenticatedRetry = true;
            }

            // Every final INVITE response is acknowledged in SIP, so this wait also applies to a
            // rejected re-INVITE before false is returned.
            await acks[response.Header.CSeq].Task.WaitAsync(deadline.Token);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                Logging.Log($"{action}: re-INVITE rejected: {response.StatusCode} {response.ReasonPhrase}", callId, LogType.Error);
                return false;
            }

            var answer = string.IsNullOrWhiteSpace(response.Body) ? null : SDP.ParseSDPDescription(response.Body);
            // The SDP answer is applied to the media session only after a Digest retry. After a
            // first-attempt success it is only inspected below.
            if (authenticatedRetry)
            {
                if (answer == null)
                {
                    Logging.Log(action + ": authenticated 200 OK has no SDP answer", callId, LogType.Error);
                    return false;
                }
                // Keep the dialogue's remote SDP in step with the answer applied to the media session.
                dialogue.RemoteSDP = response.Body;
                var remoteResult = session.MediaSession.SetRemoteDescription(SdpType.answer, answer);
                if (remoteResult != SetDescriptionResultEnum.OK)
                {
                    Logging.Log($"{action}: SDP answer rejected by media session: {remoteResult}", callId, LogType.Error);
                    return false;
                }
                // Media is restarted only after the answer has been accepted.
                await session.MediaSession.Start();
            }

            if (!onHold)
            {
                // For unhold, a null answer, no audio line, port 0 (a rejected stream) or an
                // inactive direction all give false, even though the 2xx was received.
                var audio = answer?.Media?.FirstOrDefault(media => media.Media == SDPMediaTypesEnum.audio);
                if (audio == null || audio.Port == 0 ||
                    answer!.GetMediaStreamStatus(SDPMediaTypesEnum.audio, 0) == MediaStreamStatusEnum.Inactive)
                {
                    Logging.Log($"{action}: 2xx received and ACK dispatched, but SDP audio is missing, " +
                                $"rejected or inactive; Unhold is not confirmed; CSeq={response.Header.CSeq}",
                                callId, LogType.Error);
                    return false;
                }
            }

            Logging.Log($"{action}: {response.StatusCode} received and ACK dispatched; " +
                        $"CSeq={response.Header.CSeq}, digestRetry={authenticatedRetry}", callId, LogType.System);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Raised by any WaitAsync or by the delay once the shared deadline expires.
            Logging.Log(action + ": timed out waiting for re-INVITE response or ACK", callId, LogType.Error);
            return false;
        }
        catch (Exception ex)
        {
            Logging.Log(action + ": re-INVITE failed: " + ex.Message, callId, LogType.Error);
            return false;
        }
        finally
        {
            // Detaching here keeps these handlers from catching traffic from later calls on the
            // same transport.
            transport.SIPRequestOutTraceEvent -= OnRequest;
            transport.SIPResponseInTraceEvent -= OnResponse;
        }
    }
}
