/*
 * Tests transfers started when the caller asks for Support, which leads to number 200. Each test
 * places a call and waits for an event line for that caller number. It then checks the events, the
 * call log, or counters read through Tools.GetPrefsNumber. Counters are read before the call and
 * compared afterwards, so each must rise by exactly one whatever earlier runs left behind. An
 * attended transfer either hands the caller to an answering target or, when 200 does not answer,
 * brings the caller back to the message prompts, or gives the realtime assistant a tool result.
 */
using Xunit;

/// <summary>Blind and attended transfers to the number the assistant names, mapped by "Forward-Numbers".</summary>
[Collection("Program")]
public class TransferTests
{
    [Fact]
    public async Task BlindTransferGoesToTheMappedNumber()
    {
        using var phone = await Phone.Started();
        phone.Call("0601", "Verbinde mich mit Support");
        // Hold music is played to the caller while the blind transfer goes through.
        string events = await phone.WaitForEvent("0601", "blind transfer to 200");
        Assert.Contains("play warte-musik.mp3", events);
        Assert.Contains("{\"caller_number\":\"0601\",\"text\":\"Transfer to: Support\",\"action\":\"TransferCall\"}", await phone.CallLog());
    }

    [Fact]
    public async Task RealtimeCallToolTransfersBlind()
    {
        // The realtime path must reach the same blind transfer to 200 as the plain program.
        using var phone = await RealtimeTests.Started(config => config["ForwardingThroughOpenAITool"] = "true");
        phone.Call("0602", "Verbinde mich mit Support");
        await phone.Heard("0602");
        Assert.Contains("blind transfer to 200", phone.Events("0602"));
    }

    [Fact]
    public async Task AnsweringTargetTakesTheCallOver()
    {
        using var phone = await Phone.Started(config => config["TransferType"] = "AttendedTransfer");
        // Listing 200 in targets.txt in the calls directory lets that target answer here, whereas
        // the unanswered tests do not write it.
        File.WriteAllText(Path.Combine(phone.Calls, "targets.txt"), "200\n");
        int transfers = Tools.GetPrefsNumber("AttendedTransferCount", 0);
        phone.Call("0603", "Verbinde mich mit Support");
        string events = await phone.WaitForEvent("0603", "attended transfer to 200");
        Assert.Contains("call to 200 answered", events);
        // No hold event is expected on this path.
        Assert.DoesNotContain("hold", events);
        await phone.WaitForLog("Client 2 answered - now transfering client 1 to client 2");
        // The delay lets the counter be stored before it is read again.
        await Task.Delay(500);
        Assert.Equal(transfers + 1, Tools.GetPrefsNumber("AttendedTransferCount", 0));
    }

    [Fact]
    public async Task TargetThatDoesNotAnswerBringsTheCallerBackWithTheMessagePrompts()
    {
        using var phone = await Phone.Started(config => config["TransferType"] = "AttendedTransfer");
        // Set on Config directly rather than through the config keys, so the caller is held while
        // 200 is dialled.
        Config.holdOnAttendedTransfer = true;
        int failures = Tools.GetPrefsNumber("AttendedTransferFailedCount", 0);
        phone.Call("0604", "Verbinde mich mit Support");
        // The wait allows up to 90 seconds because the unanswered call to 200 must time out first.
        string events = await phone.WaitForEvent("0604", "play soll-ich-ihm-eine-nachricht-hinterlassen.mp3", 90);
        // The events must come in this order: hold, dial, no answer, unhold, then the unavailable
        // prompt, all before the message prompt awaited above.
        Assert.Matches("hold\n.*call to 200\n.*call to 200 not answered\n.*unhold\n.*play der-gewuenschte-gespraechspartner-ist-nicht-erreichbar.mp3", events);
        Assert.Equal(failures + 1, Tools.GetPrefsNumber("AttendedTransferFailedCount", 0));
    }

    [Fact]
    public async Task RealtimeAssistantHearsThatTheTargetDidNotAnswer()
    {
        using var phone = await RealtimeTests.Started(config => { config["ForwardingThroughOpenAITool"] = "true"; config["TransferType"] = "AttendedTransfer"; });
        phone.Call("0605", "Verbinde mich mit Support");
        string[] heard = await phone.Heard("0605", 90);
        Assert.Contains("call to 200 not answered", phone.Events("0605"));
        // heard[^1] is the last phrase, the assistant's reply after the tool reported that 200 did
        // not answer.
        Assert.Equal("Ergebnis: The contact person is not available", heard[^1]);
    }
}
