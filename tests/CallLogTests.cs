/*
 * Checks where the log of a call ends up. With web logging switched on in the user data stored on
 * the backend, the call log entries and a status record must appear as JSON files in the backend's
 * data folder. A program started through RealtimeTests.Started must instead save the call log in
 * its own data folder.
 */
using Xunit;

/// <summary>The call log of a call, sent to the backend (with the status logs) when web log is on, else saved.</summary>
[Collection("Program")]
public class CallLogTests
{
    /// <summary>
    /// Polls every 100 ms for up to 10 s for files named with the key followed by a dash. It
    /// returns, concatenated, every such file found on the first successful poll, each one parsed
    /// and written back out by SimpleJSON so that the checks compare against that form rather than
    /// the file's own spacing.
    /// </summary>
    static async Task<string> Backend(string kind, string key)
    {
        string folder = Path.Combine(Phone.ServicesData, kind);
        for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; await Task.Delay(100))
        {
            var files = Directory.GetFiles(folder, key + "-*");
            if (files.Length > 0) return string.Concat(files.Select(file => SimpleJSON.JSONNode.Parse(File.ReadAllText(file)).ToString()));
        }
        throw new TimeoutException("Nothing in " + folder + " for " + key);
    }

    [Fact]
    public async Task WebLogSendsTheCallLogAndTheStatusToTheBackend()
    {
        var userData = Phone.UserConfig();
        userData["WebLog"] = "true";
        // WebLog is set only in the backend data; the local user config passed to Start is a
        // fresh, unchanged copy.
        string key = Phone.PutOnBackend(userData);
        using var phone = await Phone.Start(Phone.UserConfig(), key);
        await phone.WaitForLog("Registration succeeded - Online!");
        phone.Call("0501", "Guten Tag");
        // Heard returns only after the call has ended, so the backend is polled once the call is
        // over.
        await phone.Heard("0501");
        string callLog = await Backend("calllogs", key);
        Assert.Contains("{\"caller_number\":\"0501\",\"text\":\"Guten Tag\",\"action\":\"UserRecognizedText\"}", callLog);
        Assert.Contains("{\"caller_number\":\"0501\",\"text\":\"Sie sagten: Guten Tag\",\"action\":\"BotResponseText\"}", callLog);
        Assert.Contains("\"status\":\"InCall\"", await Backend("status", key));
    }

    [Fact]
    public async Task RealtimeCallLogIsSavedInTheDataFolder()
    {
        using var phone = await RealtimeTests.Started();
        phone.Call("0502", "Guten Tag");
        await phone.Heard("0502");
        string callLog = await phone.CallLog();
        Assert.Contains("{\"caller_number\":\"0502\",\"text\":\"Guten Tag\",\"action\":\"UserRecognizedText\"}", callLog);
        Assert.Contains("{\"caller_number\":\"0502\",\"text\":\"Sie sagten: Guten Tag\",\"action\":\"BotResponseText\"}", callLog);
    }
}
