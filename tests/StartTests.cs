/*
 * Tests which program the start loads, and when it refuses to register. Each case builds user data
 * from Phone.UserConfig, changes one key, starts the program and waits for a log line, then reads
 * the chosen program and the reason for it from the log. Data put on the backend can name the
 * program. An unknown user key, or empty SIP credentials, ends in "No valid user data." without
 * registering.
 */
using Xunit;

/// <summary>The program is chosen from the user data, registers its line, and refuses user data it cannot use.</summary>
[Collection("Program")]
public class StartTests
{
    /// <summary>
    /// The first reason ends with a space so that "PhoneAssistantOzeki " cannot also match
    /// "PhoneAssistantOzekiRealtimeAPI" in the log.
    /// </summary>
    [Theory]
    [InlineData("SDK", "Ozeki", "SDK is set to Ozeki, using PhoneAssistantOzeki ", "PhoneAssistantOzeki")]
    [InlineData("UseRealtimeAPI", "true", "SDK is set to Ozeki, using PhoneAssistantOzekiRealtimeAPI", "PhoneAssistantOzekiRealtimeAPI")]
    [InlineData("TURN_Server", "turn.localhost", "TURN_Server is set, using PhoneAssistantOzeki", "PhoneAssistantOzeki")]
    public async Task LocalUserDataChoosesTheProgramThatRegistersTheLine(string key, string value, string reason, string program)
    {
        var userConfig = Phone.UserConfig();
        userConfig[key] = value;
        using var phone = await Phone.Start(userConfig);
        string log = await phone.WaitForLog("Registration succeeded - Online!");
        Assert.Contains(reason, log);
        Assert.Contains("Program " + program + " loaded", log);
        // The guid file in the data path must be readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(Phone.DataPath, "guid")));
    }

    [Fact]
    public async Task RemoteUserDataNamesTheProgram()
    {
        var userData = Phone.UserConfig();
        userData["programType"] = "FlowiseAssistant";
        // The local user data stays default, so programType can come only from the backend copy,
        // whose key is passed as the second start argument.
        using var phone = await Phone.Start(Phone.UserConfig(), Phone.PutOnBackend(userData));
        string log = await phone.WaitForLog("Registration succeeded - Online!");
        Assert.Contains("Program FlowiseAssistant loaded", log);
    }

    [Fact]
    public async Task UnknownUserKeyRegistersNoLine()
    {
        // A key the backend does not know should fail loading the user data, not fall back to the
        // local config.
        using var phone = await Phone.Start(Phone.UserConfig(), "no-such-key");
        string log = await phone.WaitForLog("No valid user data.");
        Assert.Contains("LoadUserData exception", log);
        Assert.DoesNotContain("Registration succeeded", log);
    }

    [Fact]
    public async Task UserDataWithoutSipDataIsRefused()
    {
        var userConfig = Phone.UserConfig();
        userConfig["SIP-Benutzername"] = "";
        userConfig["SIP-Passwort"] = "";
        using var phone = await Phone.Start(userConfig);
        await phone.WaitForLog("No valid user data.");
        // The half-second wait gives any registration attempt time to appear before the log is
        // checked for its absence.
        await Task.Delay(500);
        Assert.DoesNotContain("Registration", phone.Log);
    }
}
