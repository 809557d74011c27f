/*
 * Holds the connection options for the SIP stack: server, credentials, ports, registration expiry,
 * transport, and optional outbound proxy and STUN server.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using SIPSorcery.SIP;
using SIPSorcery.Net;

namespace ai_phone_service.Sip;

public class SipStackOptions
{
    public required string Server { get; init; }
    public required string Username { get; init; }
    public required string Password { get; init; }
    /// <summary>
    /// SIP authentication user name (auth ID), e.g. MicroSIP Account
    /// Settings "Auth ID".
    /// </summary>
    public string AuthUsername { get; init; }
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// Port defaults to 5060, the standard SIP port, while BindPort defaults to 0 when not set.
    /// </summary>
    public int Port { get; init; } = 5060;
    public int BindPort { get; init; }
    /// <summary>
    /// Defaults to 120 seconds.
    /// </summary>
    public int ExpirySeconds { get; init; } = 120;
    public SipTransport Transport { get; init; }
    public string? OutboundProxy { get; init; }
    public string? StunServer { get; init; }
    public bool BypassTlsCertificateValidation { get; init; }
}
