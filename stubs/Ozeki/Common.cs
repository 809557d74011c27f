// Stand-in for the Ozeki VoIP SIP SDK: licence, conversion helpers and network settings.
// The settings are only kept (no NAT traversal or transport is done); the licence manager accepts no licence.
using System;

namespace Ozeki.Common
{
    public enum SRTPMode { None, Force, Mandatory }

    public sealed class LicenseManager
    {
        public static LicenseManager Instance { get; } = new LicenseManager();

        /// <summary>The licence check stays in force: this stand-in accepts no licence.</summary>
        public void SetLicense(string id, string key) =>
            throw new InvalidOperationException("Ozeki stand-in: licence '" + id + "' is not accepted (no licence is)");
    }

    public static class Converters
    {
        /// <summary>PCM 16 bit little endian to floats: one float per 2 bytes, sample / 32768.</summary>
        public static float[] ToFloatArray(byte[] pcm16le)
        {
            var result = new float[pcm16le.Length / 2];
            for (int i = 0; i < result.Length; i++) result[i] = BitConverter.ToInt16(pcm16le, 2 * i) / 32768f;
            return result;
        }
    }
}

namespace Ozeki.Network
{
    public enum NatTraversalMethod { NONE, STUN, TURN }

    public enum TransportType { Udp, Tcp, Tls, Stcp }

    public class NatRemoteServer
    {
        public NatRemoteServer(string address, string username, string password) { Address = address; Username = username; Password = password; }
        public string Address { get; }
        public string Username { get; }
        public string Password { get; }
    }

    public class NatConfiguration
    {
        public NatConfiguration(NatTraversalMethod method) { Method = method; }
        public NatConfiguration(NatTraversalMethod method, string server, bool autoDetect)
        { Method = method; StunServer = new NatRemoteServer(server, null, null); AutoDetect = autoDetect; }
        public NatTraversalMethod Method { get; }
        public NatRemoteServer StunServer { get; set; }
        public bool AutoDetect { get; set; }
    }
}

namespace Ozeki.VoIP.SDK
{
    /// <summary>Only here so that the namespace exists for callers' using directives.</summary>
    public static class SdkInfo { public const string Name = "Ozeki VoIP SIP SDK stand-in"; }
}
