/// <summary>
/// Superset of states needed to drive UI and call orchestration.
/// </summary>
public enum CallState
{
    Created = 0,     // dialog constructed, nothing on the wire yet
    Setup = 10,      // INVITE sent and transaction active
    Error = 20,      // hard failure
    Ringing = 30,    // 180 Ringing received
    Queued = 40,
    RingingWithEarlyMedia = 50,
    Forwarding = 60,
    Answered = 70,
    LocalHeld = 80,  // we placed remote party on hold
    RemoteHeld = 90, // remote party placed us on hold
    InactiveHeld = 100,
    Transferring = 110,
    InCall = 120,
    Completed = 130, // normal call end
    Rejected = 140,  // failure response
    Cancelled = 150,
    Busy = 160,
    Forwarded = 170,
}
