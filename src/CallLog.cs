/// <summary>One entry of a call's log, as the backend takes it.</summary>
public class CallLog
{
    public string caller_number { get; set; }
    public string text { get; set; }
    public string action { get; set; }
}
