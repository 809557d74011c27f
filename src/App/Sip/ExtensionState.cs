/*
 * Lists five extension states; Unknown is zero, the default for unset values.
 */
namespace ai_phone_service.Sip
{
    public enum ExtensionState
    {
        Unknown = 0,
        Available = 1,
        Ringing = 2,
        Busy = 3,
        Offline = 4,
    }
}
