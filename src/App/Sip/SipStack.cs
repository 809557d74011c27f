/*
 * Wraps a SIPSorcery transport and registration agent for one SIP account, handling OPTIONS,
 * INVITE and NOTIFY requests inline and passing the rest of the call logic to subscribers through
 * events. Start must run before Register: it creates the transport, attaches the request and
 * response hooks, sets an initial Contact host, and binds one channel of the configured transport.
 * Register then builds the registration agent against a routable registrar address and an optional
 * resolved outbound proxy. For UDP, a successful registration replaces the Contact host with the
 * address the registrar reports seeing. Dispose stops the agent before shutting the transport
 * down.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace ai_phone_service.Sip
{
    /// <summary>
    /// Thin wrapper around SIPTransport + SIPRegistrationUserAgent so AmLine can own
    /// the SIP lifecycle (listen, register) without any webphone-specific parse logic.
    /// </summary>
    public class SipStack : IDisposable
    {
        /// <summary>
        /// Only source of configuration, read by Start, Register and every URI helper; it is not
        /// checked for null here, so a null value fails on first use in Start.
        /// </summary>
        private readonly SipStackOptions _options;
        /// <summary>
        /// Null until Start and again after Dispose; every method that sends or resolves goes
        /// through it.
        /// </summary>
        private SIPTransport _transport;
        /// <summary>
        /// Replaced on each Register call; the previous agent is stopped first.
        /// </summary>
        private SIPRegistrationUserAgent _registrationAgent;

        /// <summary>
        /// Throws both before Start and after Dispose, because both leave the field null.
        /// </summary>
        public SIPTransport Transport => _transport ?? throw new InvalidOperationException("SipStack not started");
        /// <summary>
        /// Set true on a successful registration and false on a hard failure or Dispose; temporary
        /// failures leave it unchanged.
        /// </summary>
        public bool IsRegistered { get; private set; }

        /// <summary>Fired on successful registration (plain text URI).</summary>
        public event Action<string> OnRegistered;
        /// <summary>
        /// Carries both hard failures and temporary ones; temporary messages are prefixed with
        /// "temporary: ", which is the only way subscribers can tell them apart.
        /// </summary>
        public event Action<string> OnRegistrationFailed;
        /// <summary>Fired when a NOTIFY arrives.</summary>
        public event Action<SIPRequest> OnNotify;

        /// <summary>
        /// When true, NOTIFY requests with Event: refer are answered with 200 OK.
        /// </summary>
        public bool AnswerReferNotify { get; set; }

        /// <summary>
        /// Policy callback for NOTIFY requests with Event: refer: return true to answer
        /// with 200 OK, false to leave it unanswered.
        /// </summary>
        public Func<SIPRequest, bool> ShouldAnswerReferNotify { get; set; }

        /// <summary>
        /// Policy callback for NOTIFY requests with Event: dialog: return true to answer
        /// with 200 OK, false to leave it unanswered.
        /// </summary>
        public Func<SIPRequest, bool> DialogNotifyHandler { get; set; }

        /// <summary>
        /// Stays null unless Register is given a proxy that resolves; a failed resolution also
        /// yields null, so registration then goes without a proxy.
        /// </summary>
        public SIPEndPoint OutboundProxy { get; private set; }

        public SipStack(SipStackOptions options)
        {
            _options = options;
        }

        public async Task Start()
        {
            // Start builds a fresh transport on each call; the hooks below are attached before any
            // channel exists, so no message can arrive unhandled.
            _transport = new SIPTransport();
            _transport.SIPResponseInTraceEvent += PreserveReinviteAckRoute;
            // Any method other than OPTIONS, INVITE and NOTIFY gets no response from this handler.
            // Exceptions from every branch are caught below, so they never leave the async
            // handler.
            _transport.SIPTransportRequestReceived += async (localEP, remoteEP, req) =>
            {
                try
                {
                    // OPTIONS is answered with 200 OK without any further checks.
                    if (req.Method == SIPMethodsEnum.OPTIONS)
                    {
                        var resp = SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null);
                        await _transport.SendResponseAsync(resp);
                    }
                    else if (req.Method == SIPMethodsEnum.INVITE)
                    {
                        // Hand off to the AmLine layer — it will decide accept/reject/defer.
                        OnIncomingInvite?.Invoke(req);
                    }
                    else if (req.Method == SIPMethodsEnum.NOTIFY)
                    {
                        // A missing Event header becomes empty, so both StartsWith checks are
                        // false and the NOTIFY goes unanswered.
                        var eventHeader = req.Header.Event ?? "";
                        // The body is collapsed to one line only for the log entry below;
                        // subscribers still receive the unchanged request.
                        var body = (req.Body ?? "")
                            .Replace("\r\n", " ").Replace("\n", " ")
                            .Trim();
                        // The fixed flag short-circuits the check, so the callback runs only when
                        // the flag is false; a null callback compares as not true and gives no
                        // answer.
                        bool answerNotify = eventHeader.StartsWith("refer", StringComparison.OrdinalIgnoreCase)
                            && (AnswerReferNotify || ShouldAnswerReferNotify?.Invoke(req) == true);
                        // Without a DialogNotifyHandler, dialog NOTIFYs are never answered. The
                        // handler runs before OnNotify is raised.
                        bool answerDialog = eventHeader.StartsWith("dialog", StringComparison.OrdinalIgnoreCase)
                            && DialogNotifyHandler?.Invoke(req) == true;

                        Logging.Log(
                            $"NOTIFY received: Event='{eventHeader}', CallId={req.Header.CallId}, Body='{body}'",
                            LogType.System);
                        // Raised for every NOTIFY, answered or not, after the policy callbacks
                        // have run and before any 200 OK is sent.
                        OnNotify?.Invoke(req);

                        if (answerNotify)
                        {
                            var ok = SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null);
                            await _transport.SendResponseAsync(ok);
                            Logging.Log(
                                $"REFER-NOTIFY acknowledged with 200 OK: CallId={req.Header.CallId}",
                                LogType.System);
                        }
                        else if (answerDialog)
                        {
                            var ok = SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null);
                            await _transport.SendResponseAsync(ok);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Written only to the console, not to Logging.
                    Console.WriteLine($"[SipStack] Handler exception: {ex.Message}");
                }
            };

            // A BindPort of 0 means pick at random. Random.Next excludes its upper bound, so UDP
            // gets 5000–8999 and TCP/TLS 5060–8999. The pick does not check whether the port is
            // free.
            int bindPort = _options.BindPort;
            if (bindPort == 0)
            {
                var rnd = new Random();
                if (_options.Transport == SipTransport.Udp)
                {
                    // UDP: ephemeral range (5000-9000)
                    bindPort = rnd.Next(5000, 9000);
                }
                else
                {
                    // TCP/TLS: standard SIP port range (5060-9000)
                    bindPort = rnd.Next(5060, 9000);
                }
            }
            // IPAddress.Any listens on every IPv4 interface.
            var localEndPoint = new IPEndPoint(IPAddress.Any, bindPort);

            Console.WriteLine($"[SipStack] Binding on local port {bindPort}");
            // Awaited before the channel is added; it may do DNS and an HTTP lookup with a 5 s
            // timeout, so Start can take several seconds.
            await ConfigureInitialContactHostAsync(bindPort);

            switch (_options.Transport)
            {
                case SipTransport.Tcp:
                    _transport.AddSIPChannel(new SIPTCPChannel(localEndPoint));
                    break;
                case SipTransport.Tls:
                {
                    // Client-mode TLS channel with no local certificate; server certificate checks
                    // depend on the configured bypass flag.
                    var tlsChannel = new SIPTLSChannel(localEndPoint);
                    tlsChannel.BypassCertificateValidation = _options.BypassTlsCertificateValidation;
                    _transport.AddSIPChannel(tlsChannel);
                    Logging.Log($"TLS channel created (client mode, no local certificate, bypassCertificateValidation={_options.BypassTlsCertificateValidation})", LogType.System);
                    break;
                }
                // Udp and any unrecognised transport value both get a UDP channel.
                default:
                    _transport.AddSIPChannel(new SIPUDPChannel(localEndPoint));
                    break;
            }

            Console.WriteLine($"[SipStack] Listening on port {bindPort} ({_options.Transport})");
        }

        private static void PreserveReinviteAckRoute(
            SIPSorcery.SIP.SIPEndPoint local, SIPSorcery.SIP.SIPEndPoint remote, SIPResponse response)
        {
            // Some PBXes answer an INVITE with a 2xx that carries an empty Record-Route set.
            // Clearing the empty set on the response before it is processed lets the ACK
            // fall back to the INVITE's route instead of an empty route set.
            // Non-empty Record-Route sets are left untouched.
            if (response.Header.CSeqMethod == SIPMethodsEnum.INVITE
                && response.StatusCode >= 200 && response.StatusCode < 300)
            {
                var recordRoutes = response.Header.RecordRoutes;
                // Only an empty array is cleared; a null set or a set with entries is left as it
                // came.
                if (recordRoutes != null && recordRoutes.Length == 0)
                {
                    response.Header.RecordRoutes = null;
                    Logging.Log(
                        $"SIP ACK routing: using INVITE Route fallback (no Record-Route in 2xx); " +
                        $"CSeq={response.Header.CSeq}, responseFrom={remote}",
                        response.Header.CallId, LogType.System);
                }
            }
        }

        private async Task ConfigureInitialContactHostAsync(int bindPort)
        {
            // Start always creates the transport before calling this, so the guard only matters
            // for other callers.
            if (_transport == null)
            {
                return;
            }

            // With an outbound proxy configured, the Contact host is not touched here; the UDP
            // rport update after registration can still change it.
            if (!string.IsNullOrWhiteSpace(_options.OutboundProxy))
            {
                Console.WriteLine("[SipStack] OutboundProxy set, skipping initial ContactHost override");
                return;
            }

            // DNS errors and a null Server, which fails in Trim, are logged here instead of
            // failing Start.
            try
            {
                var host = ExtractHost(_options.Server);
                var resolvedAddress = await ResolveHostAddressAsync(host);
                string contactIp = null;

                if (resolvedAddress != null && IsPrivateOrLocalAddress(resolvedAddress))
                {
                    contactIp = GetLocalAddressForRemote(resolvedAddress, _options.Port)?.ToString();
                }

                if (string.IsNullOrWhiteSpace(contactIp))
                {
                    contactIp = await GetPublicIpAsync();
                }

                if (!string.IsNullOrWhiteSpace(contactIp))
                {
                    _transport.ContactHost = $"{contactIp}:{bindPort}";
                    Logging.Log("Initial ContactHost set to: " + _transport.ContactHost, LogType.System);
                }
            }
            catch (Exception ex)
            {
                Logging.Log("Could not configure initial ContactHost: " + ex.Message, LogType.Error);
            }
        }

        private static string ExtractHost(string server)
        {
            var value = server.Trim();

            // Strip ;param=value pairs (e.g. ;transport=udp)
            var paramIdx = value.IndexOf(';');
            if (paramIdx >= 0)
                value = value.Substring(0, paramIdx);

            // Strip sip: or sips: scheme prefix
            if (value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(4);
            // Checked after the "sip:" test, which cannot match "sips:" because the fourth
            // character differs.
            if (value.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(5);

            // Strip user@ prefix
            var userPartIdx = value.LastIndexOf('@');
            if (userPartIdx >= 0)
                value = value.Substring(userPartIdx + 1);

            // Strip :port (but not IPv6 square brackets or colons)
            var colonIdx = value.LastIndexOf(':');
            // Only a value with exactly one colon is treated as host:port; more colons are taken
            // as an IPv6 address and kept whole.
            if (colonIdx > 0)
            {
                // Check if this colon is after a host (not an IPv6 address like ::1)
                var colonCount = value.Count(c => c == ':');
                if (colonCount == 1) // Not an IPv6 address
                    value = value.Substring(0, colonIdx);
            }

            return value.Trim(new[] { '[', ']' });
        }

        /// <summary>
        /// IP literals skip DNS. For names, the first IPv4 address is preferred, then any address;
        /// an empty result gives null, and the caller then falls back to the public IP lookup.
        /// </summary>
        private static async Task<IPAddress> ResolveHostAddressAsync(string host)
        {
            if (IPAddress.TryParse(host, out var literal))
            {
                return literal;
            }

            var addresses = await Dns.GetHostAddressesAsync(host);
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                   ?? addresses.FirstOrDefault();
        }

        /// <summary>
        /// Connecting a UDP socket sends no packets; it only makes the OS choose a route, whose
        /// local address is then read back. A port outside 1–65535 is replaced with 5060, and any
        /// socket error returns null.
        /// </summary>
        private static IPAddress GetLocalAddressForRemote(IPAddress remoteAddress, int remotePort)
        {
            try
            {
                using var socket = new Socket(remoteAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                var port = remotePort >= 1 && remotePort <= 65535 ? remotePort : 5060;
                socket.Connect(remoteAddress, port);

                return (socket.LocalEndPoint as IPEndPoint)?.Address;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsPrivateOrLocalAddress(IPAddress address)
        {
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal;
            }

            var bytes = address.GetAddressBytes();
            return bytes[0] == 10
                || bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31
                || bytes[0] == 192 && bytes[1] == 168
                || bytes[0] == 127
                || bytes[0] == 169 && bytes[1] == 254;
        }

        /// <summary>
        /// Uses a new HttpClient with a 5 s timeout and returns the trimmed response body. Any
        /// failure returns an empty string, which the caller treats as no address.
        /// </summary>
        private static async Task<string> GetPublicIpAsync()
        {
            try
            {
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(5);
                    var ip = await http.GetStringAsync("https://api.ipify.org");
                    return ip.Trim();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SipStack] Could not determine public IP: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Called when an incoming INVITE is received.
        /// AmLine implementations decide to accept / reject / defer the call.
        /// </summary>
        public event System.Action<SIPRequest> OnIncomingInvite;

        /// <summary>
        /// Starts the registration agent with the configured expiry.
        /// </summary>
        public async Task Register()
        {
            // Register needs the transport that Start creates.
            if (_transport == null)
            {
                throw new InvalidOperationException("Call Start() first");
            }

            if (_registrationAgent != null)
            {
                try
                {
                    // Stopped the same way Dispose stops it. A failure is only logged, and the old
                    // agent is dropped either way.
                    _registrationAgent.Stop(true);
                }
                catch (Exception ex)
                {
                    Logging.Log("Failed to stop previous registration agent: " + ex.Message, LogType.Error);
                }

                _registrationAgent = null;
            }

            string registrar = _options.Server;
            var sipAccountAOR = new SIPURI(_options.Username, registrar, null);
            // The Contact URI host is IPAddress.Any. TCP and TLS add a transport parameter; UDP
            // leaves it out.
            var contactURI = new SIPURI(_options.Username, IPAddress.Any.ToString(), null);
            if (_options.Transport != SipTransport.Udp)
            {
                contactURI.Parameters.Set("transport", GetTransportParameter());
            }

            if (!string.IsNullOrWhiteSpace(_options.OutboundProxy))
            {
                // Resolved again on every Register, so a proxy that has since become unreachable
                // leaves OutboundProxy null.
                OutboundProxy = await ResolveOutboundProxyAsync(_options.OutboundProxy);
            }

            // Example: Server "pbx.local" with Port 0 over TCP gives
            // "pbx.local:5060;transport=tcp".
            var route = BuildRoutableHost(_options.Server);
            Logging.Log(
                $"Register target: registrar={route}, " +
                $"outboundProxy={OutboundProxy?.ToString() ?? "none"}, transport={_options.Transport}, expiry={_options.ExpirySeconds}",
                LogType.System);
            // Authentication uses AuthUsername when set, otherwise the account Username.
            _registrationAgent = new SIPRegistrationUserAgent(
                _transport,
                OutboundProxy,
                sipAccountAOR,
                _options.AuthUsername ?? _options.Username,
                _options.Password,
                _options.Server,
                route,
                contactURI,
                _options.ExpirySeconds);

            // Handlers are attached before Start so the first result is not missed.
            _registrationAgent.RegistrationSuccessful += (uri, resp) =>
            {
                IsRegistered = true;
                var via = resp?.Header?.Vias?.TopViaHeader;
                Console.WriteLine("[SipStack] RegistrationSuccessful, via=" + (via?.ToString() ?? "null"));
                if (via != null && _options.Transport == SipTransport.Udp)
                {
                    // Only update contact for UDP — TCP/TLS uses fixed connection
                    var receivedAddress = via.ReceivedFromIPAddress;
                    var receivedPort = via.ReceivedFromPort;
                    if (!string.IsNullOrEmpty(receivedAddress) && receivedPort > 0)
                    {
                        _transport.ContactHost = $"{receivedAddress}:{receivedPort}";
                        Console.WriteLine($"[SipStack] Contact updated from rport: {receivedAddress}:{receivedPort}");
                    }
                }
                // Raised each time the agent reports success, with the URI as plain text.
                OnRegistered?.Invoke(uri.ToString());
            };
            _registrationAgent.RegistrationFailed += (_, __, msg) =>
            {
                IsRegistered = false;
                // A null message is replaced so subscribers always receive text.
                OnRegistrationFailed?.Invoke(msg ?? "registration failed");
            };
            _registrationAgent.RegistrationTemporaryFailure += (_, __, msg) =>
            {
                // Transient failure — keep trying; not considered hard-failed.
                OnRegistrationFailed?.Invoke("temporary: " + msg);
            };

            // Start() kicks off the registration loop itself.
            _registrationAgent.Start();
        }

        /// <summary>
        /// Never throws; an unresolved proxy and an exception both return null after logging.
        /// </summary>
        private async Task<SIPEndPoint> ResolveOutboundProxyAsync(string proxy)
        {
            try
            {
                var proxyUri = BuildProxyUri(proxy);
                var endpoint = await _transport.ResolveSIPUriAsync(proxyUri);
                if (endpoint != null)
                {
                    Logging.Log($"OutboundProxy resolved: {endpoint} from {proxyUri}", LogType.System);
                    return endpoint;
                }

                Logging.Log("OutboundProxy could not be resolved: " + proxy, LogType.Error);
            }
            catch (Exception ex)
            {
                Logging.Log("OutboundProxy resolve error: " + ex.Message, LogType.Error);
            }

            return null;
        }

        private SIPURI BuildProxyUri(string proxy)
        {
            var value = proxy.Trim();
            if (value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            {
                var parsed = SIPURI.ParseSIPURI(value);
                if (!value.Contains(";transport=", StringComparison.OrdinalIgnoreCase))
                {
                    parsed.Parameters.Set("transport", GetTransportParameter());
                }

                return parsed;
            }

            var transport = GetTransportParameter();
            foreach (var prefix in new[] { "udp:", "tcp:", "tls:" })
            {
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    transport = prefix.Substring(0, prefix.Length - 1).ToLowerInvariant();
                    value = value.Substring(prefix.Length);
                    break;
                }
            }

            var host = value;
            var port = 0;
            var colonIdx = value.LastIndexOf(':');
            // A suffix that is not a port from 1 to 65535 is left as part of the host.
            if (colonIdx > 0 && colonIdx < value.Length - 1
                && int.TryParse(value.Substring(colonIdx + 1), out var parsedPort)
                && parsedPort >= 1 && parsedPort <= 65535)
            {
                host = value.Substring(0, colonIdx);
                port = parsedPort;
            }

            // Only TLS gets a default port here; UDP and TCP proxies without a port are built with
            // no port.
            if (port == 0 && string.Equals(transport, "tls", StringComparison.OrdinalIgnoreCase))
            {
                var configuredPort = _options.Port;
                port = configuredPort >= 1 && configuredPort <= 65535 ? _options.Port : 5061;
            }

            var uri = port > 0
                ? $"sip:{host}:{port};transport={transport}"
                : $"sip:{host};transport={transport}";
            return SIPURI.ParseSIPURI(uri);
        }

        private string GetTransportParameter()
        {
            return _options.Transport switch
            {
                SipTransport.Tcp => "tcp",
                SipTransport.Tls => "tls",
                _ => "udp"
            };
        }

        private int GetDefaultPort()
        {
            return _options.Transport == SipTransport.Tls ? 5061 : 5060;
        }

        private string BuildRoutableHost(string server)
        {
            var host = (server ?? "").Trim();
            if (host.Length == 0)
            {
                return host;
            }

            var hasTransport = host.Contains(";transport=", StringComparison.OrdinalIgnoreCase);
            var paramsIdx = host.IndexOf(';');
            var urlParams = paramsIdx >= 0 ? host[paramsIdx..] : "";
            if (paramsIdx >= 0)
            {
                host = host.Substring(0, paramsIdx);
            }

            // Counts as having a port when a bracketed IPv6 address is followed by "]:", or when
            // there is exactly one colon and no opening bracket.
            var hasPort = host.Contains("]:") || host.Count(c => c == ':') == 1 && !host.StartsWith('[');
            if (!hasPort)
            {
                // A configured Port outside 1–65535 falls back to 5061 for TLS and 5060 otherwise.
                var port = _options.Port >= 1 && _options.Port <= 65535
                    ? _options.Port
                    : GetDefaultPort();
                host = $"{host}:{port}";
            }

            var result = host + urlParams;
            if (!hasTransport)
            {
                result += ";transport=" + GetTransportParameter();
            }

            return result;
        }

        /// <summary>Build "sip:user@host" for outbound calls.</summary>
        public string BuildTargetUri(string userPart, string server)
        {
            var host = BuildRoutableHost(server);
            return $"sip:{userPart}@{host}";
        }

        /// <summary>Transport parameter value ("tcp" or "tls") for non-UDP transports; null for UDP.</summary>
        public string ContactTransportParameter()
        {
            return _options.Transport != SipTransport.Udp ? GetTransportParameter() : null;
        }

        public SipTransport TransportType => _options.Transport;

        /// <summary>
        /// Safe to call more than once: each part is nulled after teardown, so a second call only
        /// resets IsRegistered and logs.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Unregister first while the transport channel is still alive, so we send
                // Expires:0 before tearing down — otherwise the PBX waits for the binding
                // to time out on its own.
                if (_registrationAgent != null)
                {
                    try
                    {
                        Logging.Log("Stopping SIP registration agent...", LogType.System);
                        _registrationAgent.Stop(true);
                        // Fixed pause before the transport is torn down; with both parts present,
                        // Dispose blocks the caller for about 400 ms.
                        Thread.Sleep(200);
                    }
                    catch (Exception ex)
                    {
                        Logging.Log("SIP unregister failed: " + ex.Message, LogType.Error);
                    }
                    _registrationAgent = null;
                }

                if (_transport != null)
                {
                    try
                    {
                        Logging.Log("Shutting down SIP transport...", LogType.System);
                        // Errors here are logged, and the field is still cleared so Transport
                        // throws afterwards.
                        _transport.Shutdown();
                        Thread.Sleep(200);
                    }
                    catch (Exception ex)
                    {
                        Logging.Log("SIP transport shutdown error: " + ex.Message, LogType.Error);
                    }
                    _transport = null;
                }

                IsRegistered = false;
                Logging.Log("SipStack disposed", LogType.System);
            }
            catch (Exception ex)
            {
                Logging.Log("Dispose error: " + ex.Message, LogType.Error);
            }
        }
    }
}
