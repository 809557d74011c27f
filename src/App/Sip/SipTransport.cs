namespace ai_phone_service.Sip
{
    /// <summary>
    /// Three transport choices; Udp is zero, the default for unset values.
    /// </summary>
    public enum SipTransport
    {
        Udp = 0,
        Tcp = 1,
        Tls = 2,
    }
}
