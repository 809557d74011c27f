/*
 * Asks the PBX for one extension's dialog state by sending a SUBSCRIBE for the dialog event
 * package and turning the first usable dialog-info NOTIFY into an ExtensionState.
 * GetExtensionStateAsync registers a PendingQuery under the SUBSCRIBE's Call-ID in a shared
 * concurrent map, sends the request, and races the query's result, the SUBSCRIBE transaction and a
 * timeout. HandleNotify has to be called with incoming NOTIFYs; it finds the query by Call-ID and
 * completes it. A background cleanup task then sends an Expires: 0 SUBSCRIBE after a successful
 * subscription and removes the map entry after a retention delay.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using SIPSorcery.SIP;

namespace ai_phone_service.Sip;

/// <summary>
/// Queries the PBX for the state of a local extension via SIP
/// SUBSCRIBE/NOTIFY (RFC 3265, dialog events per RFC 4235). The state is
/// aggregated from all dialogs of the first usable NOTIFY. If the PBX
/// rejects the SUBSCRIBE, the state is Unknown.
/// </summary>
public sealed class ExtensionStateChecker
{
    private const int SubscribeExpirySeconds = 60;
    private const string DialogInfoContentType = "application/dialog-info+xml";
    private static readonly TimeSpan TransactionTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 64 seconds, which outlasts the 60 second subscription, so any NOTIFY that still arrives for
    /// it is matched and consumed by HandleNotify instead of reaching ordinary processing.
    /// </summary>
    private static readonly TimeSpan QueryRetention = TimeSpan.FromSeconds(SubscribeExpirySeconds + 4);

    /// <summary>
    /// Shared between the waiting caller, HandleNotify and CleanupAsync; the result is set at most
    /// once because every writer uses TrySetResult.
    /// </summary>
    private sealed class PendingQuery
    {
        public TaskCompletionSource<(ExtensionState State, string Detail)> Result { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// From-tag of the first matching NOTIFY, kept as a fallback To-tag for the unsubscribe
        /// when the 2xx response carries none.
        /// </summary>
        public string? NotifyFromTag;
    }

    private readonly SipStack _sip;
    private readonly string _server;
    private readonly string _username;
    private readonly string _authUsername;
    private readonly string _password;
    /// <summary>
    /// Keyed by Call-ID; entries are only removed by CleanupAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingQuery> _queries = new();

    public ExtensionStateChecker(SipStack sip, string server, string username, string authUsername, string password)
    {
        _sip = sip;
        _server = server;
        _username = username;
        // A blank auth user name falls back to the SIP user name.
        _authUsername = string.IsNullOrWhiteSpace(authUsername) ? username : authUsername;
        _password = password;
    }

    /// <summary>
    /// Subscribes to the local extension's dialog state and waits for one
    /// NOTIFY or until timeout. Returns Unknown if the subscription cannot
    /// be established or no usable NOTIFY arrives in time.
    /// </summary>
    public async Task<ExtensionState> GetExtensionStateAsync(string extension, TimeSpan timeout, string logId = "")
    {
        var stopwatch = Stopwatch.StartNew();
        var state = ExtensionState.Unknown;
        var detail = "";
        try
        {
            var subscribeRequest = BuildSubscribe(extension, SubscribeExpirySeconds);
            var callId = subscribeRequest.Header.CallId;
            var query = new PendingQuery();
            // Registered before sending so that a NOTIFY arriving ahead of the SUBSCRIBE response
            // is still matched.
            _queries[callId] = query;

            var subscribeTask = SendWithAuthAsync(subscribeRequest);
            // Not awaited: the unsubscribe and entry removal run on their own, even after this
            // method has returned on timeout.
            _ = CleanupAsync(callId, query, subscribeTask, extension, logId);

            // Created once so the wait below and the second wait share one deadline; the total
            // wait never exceeds timeout.
            var timeoutTask = Task.Delay(timeout);
            var first = await Task.WhenAny(query.Result.Task, subscribeTask, timeoutTask);

            if (first == subscribeTask && !query.Result.Task.IsCompleted)
            {
                // SUBSCRIBE transaction finished without any NOTIFY - either
                // the PBX rejected it (no subscription possible) or the
                // NOTIFY is still on its way.
                var (response, _) = await subscribeTask;
                // A rejection completes the query at once with the reason, so the caller does not
                // sit out the full timeout.
                if (response == null || !IsSuccess(response))
                {
                    query.Result.TrySetResult((ExtensionState.Unknown,
                        response is null ? "no response to SUBSCRIBE" : DescribeRejection(response)));
                }
                // On a 2xx the NOTIFY may still be in flight, so wait for it until the remaining
                // part of the same deadline.
                await Task.WhenAny(query.Result.Task, timeoutTask);
            }

            if (query.Result.Task.IsCompleted)
            {
                (state, detail) = await query.Result.Task;
            }
            else
            {
                detail = $"no usable NOTIFY within {timeout.TotalMilliseconds:0} ms";
            }
        }
        catch (Exception ex)
        {
            state = ExtensionState.Unknown;
            detail = "error: " + ex.Message;
        }

        Log($"ExtensionState {extension}: {state} ({detail}) after {stopwatch.ElapsedMilliseconds} ms", logId, LogType.System);
        return state;
    }

    /// <summary>
    /// Handles an incoming NOTIFY if it belongs to an active state query
    /// (matched by Call-ID). Returns true if the request was consumed and
    /// shall not be processed as an ordinary NOTIFY.
    /// </summary>
    public bool HandleNotify(SIPRequest notify)
    {
        // A missing Call-ID becomes an empty key, which no query uses, so the request is left to
        // ordinary handling.
        var callId = notify.Header.CallId ?? "";
        if (!_queries.TryGetValue(callId, out var query)) return false;

        // Only the first NOTIFY's tag is kept.
        query.NotifyFromTag ??= notify.Header.From?.FromTag;
        if (!query.Result.Task.IsCompleted)
        {
            // Later NOTIFYs are still consumed but cannot change a result that is already set.
            if (TryParseDialogInfo(notify.Body, out var state, out var detail))
                query.Result.TrySetResult((state, detail));
            // A terminated subscription without usable state must not be
            // waited out for the whole timeout either.
            else if ((notify.Header.SubscriptionState ?? "").Trim().StartsWith("terminated", StringComparison.OrdinalIgnoreCase))
                query.Result.TrySetResult((ExtensionState.Unknown,
                    "subscription terminated without dialog-info (" + notify.Header.SubscriptionState + ")"));
        }
        return true;
    }

    /// <summary>
    /// Returns false only when the body is empty, not XML, or its root is not dialog-info; a valid
    /// document without dialogs still yields true.
    /// </summary>
    internal static bool TryParseDialogInfo(string body, out ExtensionState state, out string detail)
    {
        state = ExtensionState.Unknown;
        detail = "";
        if (string.IsNullOrWhiteSpace(body)) return false;
        XElement? root;
        try
        {
            root = XDocument.Parse(body.Trim()).Root;
        }
        catch
        {
            return false;
        }
        if (root == null || !root.Name.LocalName.Equals("dialog-info", StringComparison.OrdinalIgnoreCase))
            return false;

        // Collects the lowercased state text of every dialog element at any depth; a dialog
        // without a state element contributes an empty string.
        var states = root.Descendants()
            .Where(e => e.Name.LocalName.Equals("dialog", StringComparison.OrdinalIgnoreCase))
            .Select(d => (d.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("state", StringComparison.OrdinalIgnoreCase))?.Value ?? "")
                .Trim().ToLowerInvariant())
            .ToList();

        detail = states.Count == 0 ? "no dialogs" : $"{states.Count} dialog(s): {string.Join(", ", states)}";
        // Priority is confirmed, then early, proceeding or trying, then all terminated: for
        // example ["terminated", "early"] gives Ringing, ["confirmed", "early"] gives Busy, and an
        // empty list gives Available because All is true on no elements.
        if (states.Contains("confirmed"))
            state = ExtensionState.Busy;
        else if (states.Any(s => s is "early" or "proceeding" or "trying"))
            state = ExtensionState.Ringing;
        else if (states.All(s => s == "terminated"))
            state = ExtensionState.Available;
        else
            state = ExtensionState.Unknown;
        return true;
    }

    private SIPRequest BuildSubscribe(string extension, int expires)
    {
        // The request URI comes from the stack, while To and From are plain sip:user@server URIs;
        // To has no tag because this opens a new dialog.
        var target = SIPURI.ParseSIPURI(_sip.BuildTargetUri(extension, _server));
        var to = new SIPToHeader(null, new SIPURI(extension, _server, null), null);
        var from = new SIPFromHeader(null, new SIPURI(_username, _server, null), CallProperties.CreateNewTag());
        var request = SIPRequest.GetRequest(SIPMethodsEnum.SUBSCRIBE, target, to, from);
        SetSubscribeHeaders(request, expires);
        return request;
    }

    private SIPRequest BuildUnsubscribe(SIPRequest sent, string toTag)
    {
        // The unsubscribe reuses the dialog of the request that was actually answered, including
        // the authenticated copy, with the PBX's tag as To-tag.
        var to = new SIPToHeader(null, sent.Header.To.ToURI.CopyOf(), toTag);
        var from = new SIPFromHeader(null, sent.Header.From.FromURI.CopyOf(), sent.Header.From.FromTag);
        var request = SIPRequest.GetRequest(SIPMethodsEnum.SUBSCRIBE, sent.URI.CopyOf(), to, from);
        request.Header.CallId = sent.Header.CallId;
        // In-dialog requests need a higher CSeq than the SUBSCRIBE they follow.
        request.Header.CSeq = sent.Header.CSeq + 1;
        // Expires 0 ends the subscription.
        SetSubscribeHeaders(request, 0);
        return request;
    }

    private void SetSubscribeHeaders(SIPRequest request, int expires)
    {
        request.Header.Event = "dialog";
        request.Header.Accept = DialogInfoContentType;
        request.Header.Expires = expires;
        // Contact is a wildcard address with port 0, plus a transport parameter only when the
        // stack reports one.
        var contactUri = new SIPURI(SIPSchemesEnum.sip, IPAddress.Any, 0);
        var transport = _sip.ContactTransportParameter();
        if (!string.IsNullOrWhiteSpace(transport))
            contactUri.Parameters.Set("transport", transport);
        request.Header.Contact = new List<SIPContactHeader> { new(null, contactUri) };
    }

    private async Task CleanupAsync(string callId, PendingQuery query, Task<(SIPResponse?, SIPRequest)> subscribeTask, string extension, string logId)
    {
        try
        {
            var (response, sent) = await subscribeTask;
            if (response != null && IsSuccess(response))
            {
                // Terminate the dialog event subscription immediately so it
                // does not linger at the PBX until the expiry timer fires.
                var toTag = response.Header.To?.ToTag;
                // Falls back to the NOTIFY From-tag; if both are missing no unsubscribe is
                // possible and the PBX keeps the subscription until it expires.
                if (string.IsNullOrWhiteSpace(toTag)) toTag = query.NotifyFromTag;
                if (string.IsNullOrWhiteSpace(toTag))
                    Log($"ExtensionState {extension}: no To-tag, subscription expires after {SubscribeExpirySeconds}s", logId, LogType.System);
                else
                {
                    var (unsubscribeResponse, _) = await SendWithAuthAsync(BuildUnsubscribe(sent, toTag));
                    if (unsubscribeResponse == null || !IsSuccess(unsubscribeResponse))
                        Log($"ExtensionState {extension}: unsubscribe not confirmed " +
                            $"({unsubscribeResponse?.StatusCode.ToString() ?? "no response"}), " +
                            $"subscription expires after {SubscribeExpirySeconds}s", logId, LogType.System);
                }
            }
            // Runs after every outcome of the SUBSCRIBE, so the entry lives on for QueryRetention
            // before removal.
            await Task.Delay(QueryRetention);
        }
        catch (Exception ex)
        {
            Log("ExtensionState " + extension + ": cleanup error: " + ex.Message, logId, LogType.Error);
        }
        finally
        {
            // In finally so the entry is removed even when the send or unsubscribe throws.
            _queries.TryRemove(callId, out _);
        }
    }

    /// <summary>
    /// Returns the response together with the request that produced it, which the unsubscribe needs
    /// for its dialog fields.
    /// </summary>
    private async Task<(SIPResponse?, SIPRequest)> SendWithAuthAsync(SIPRequest request)
    {
        var response = await SendAsync(request);
        if (response == null) return (null, request);

        // Answers one 401 or 407 challenge; a second challenge is returned as is, and missing
        // credentials return the challenge itself.
        if (response.Status == SIPResponseStatusCodesEnum.ProxyAuthenticationRequired ||
            response.Status == SIPResponseStatusCodesEnum.Unauthorised)
        {
            var challenges = response.Header.AuthenticationHeaders;
            if (challenges == null || challenges.Count == 0 ||
                string.IsNullOrEmpty(_authUsername) || string.IsNullOrEmpty(_password))
            {
                return (response, request);
            }
            var authenticated = request.DuplicateAndAuthenticate(challenges, _authUsername, _password);
            var authResponse = await SendAsync(authenticated);
            return (authResponse, authenticated);
        }
        return (response, request);
    }

    private Task<SIPResponse?> SendAsync(SIPRequest request)
    {
        // Continuations run asynchronously so awaiting code does not run inside the transport's
        // event callback.
        var tcs = new TaskCompletionSource<SIPResponse?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var transaction = new SIPNonInviteTransaction(_sip.Transport, request, _sip.OutboundProxy);
        transaction.NonInviteTransactionFinalResponseReceived += (localEP, remoteEP, tx, response) =>
        {
            tcs.TrySetResult(response);
            return Task.FromResult(SocketError.Success);
        };
        transaction.NonInviteTransactionFailed += (tx, err) => tcs.TrySetResult(null);
        transaction.SendRequest();
        // Resolves to null after 5 seconds if neither event fired; a later final response is then
        // ignored.
        _ = Task.Delay(TransactionTimeout).ContinueWith(_ => tcs.TrySetResult(null));
        return tcs.Task;
    }

    private static string DescribeRejection(SIPResponse response)
    {
        // Example: "SUBSCRIBE rejected: 489 Bad Event, Allow: ..., Allow-Events: ..." with the
        // optional parts added only when present.
        var detail = $"SUBSCRIBE rejected: {response.StatusCode} {response.ReasonPhrase}";
        if (!string.IsNullOrWhiteSpace(response.Header.Allow))
            detail += ", Allow: " + response.Header.Allow.Trim();
        var events = GetAllowEvents(response);
        if (!string.IsNullOrWhiteSpace(events))
            detail += ", Allow-Events: " + events;
        return detail;
    }

    private static string GetAllowEvents(SIPResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.Header.AllowEvents))
            return response.Header.AllowEvents.Trim();
        // Falls back to raw unparsed headers, matching Allow-Events or its compact form u by name,
        // case-insensitively.
        foreach (var header in response.Header.UnknownHeaders ?? new List<string>())
        {
            var colon = header.IndexOf(':');
            if (colon <= 0) continue;
            var name = header[..colon].Trim();
            if (name.Equals("Allow-Events", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("u", StringComparison.OrdinalIgnoreCase))
                return header[(colon + 1)..].Trim();
        }
        return "";
    }

    /// <summary>
    /// Any 2xx counts, including 202 Accepted.
    /// </summary>
    private static bool IsSuccess(SIPResponse response) => response.StatusCode >= 200 && response.StatusCode < 300;

    private static void Log(string message, string logId, LogType type)
    {
        // Without a log id the overload without an id is used.
        if (string.IsNullOrWhiteSpace(logId)) Logging.Log(message, type);
        else Logging.Log(message, logId, type);
    }
}
