/*
 * Checks that calls made with the realtime option turned on are answered through the realtime
 * conversation: each caller hears a greeting and then their own words repeated back. A caller who
 * names an MCP tool hears its result, and the call is logged as an MCP call. The shared Started
 * helper sets UseRealtimeAPI before any per-test change, so tests can add settings on top of it.
 */
using Xunit;

/// <summary>Realtime conversation and MCP tools, through PhoneAssistantOzekiRealtimeAPI and the Realtime API stand-in.</summary>
[Collection("Program")]
public class RealtimeTests
{
    /// <summary>
    /// The change runs after UseRealtimeAPI is set, so it can add keys or override that one; null
    /// leaves only the realtime switch.
    /// </summary>
    public static Task<Phone> Started(Action<SimpleJSON.JSONNode> change = null)
    {
        return Phone.Started(config => { config["UseRealtimeAPI"] = "true"; change?.Invoke(config); });
    }

    [Theory]
    [InlineData("false")]
    [InlineData("true")]
    public async Task EachCallConversesThroughTheRealtimeAPI(string sendWavFile)
    {
        using var phone = await Started(config => config["RealtimeAPIShouldSendWavFile"] = sendWavFile);
        phone.Call("0401", "Guten Tag");
        Assert.Equal(new[] { "Hallo", "Sie sagten: Guten Tag" }, await phone.Heard("0401"));
        // The second call must still converse after the first realtime session has logged its
        // close.
        await phone.WaitForLog("realtime <- close", 5);
        phone.Call("0402", "Wie geht es?");
        Assert.Equal(new[] { "Hallo", "Sie sagten: Wie geht es?" }, await phone.Heard("0402"));
    }

    [Fact]
    public async Task CallerWhoNamesAnMcpToolHearsItsResult()
    {
        using var phone = await Started(config => config["MCP-URL"] = "http://localhost:3000/mcp");
        Assert.Contains("MCP tools: reverse_text, add_numbers", phone.Log);
        phone.Call("0403", "reverse_text Hallo, Welt");
        // "tleW ,ollaH" is "Hallo, Welt" reversed character by character, so the text after the
        // tool name reaches the tool as its argument.
        Assert.Equal(new[] { "Hallo", "Ergebnis: tleW ,ollaH" }, await phone.Heard("0403"));
        Assert.Contains("\"action\":\"MCPCall\"", await phone.CallLog());
    }
}
