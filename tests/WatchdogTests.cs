using System.Diagnostics;
using System.Text;
using Xunit;

/// <summary>
/// The watchdog, on the program started as its own process (from a copy of the built files, with install files
/// of its own): a program whose line did not register is disposed and loaded again each minute, a registered one
/// is left alone. It runs beside the other tests, in a collection of its own.
/// </summary>
public class WatchdogTests
{
    /// <summary>
    /// This class has no Collection attribute, so it runs beside the in-process tests. Its program
    /// runs as a separate process, so the two never share static state.
    /// </summary>
    [Fact]
    public async Task UnregisteredProgramIsLoadedAgainAndARegisteredOneIsLeftAlone()
    {
        await Phone.StartServices();
        string install = Directory.CreateTempSubdirectory("install-").FullName;
        // A copy of the built files keeps the install files written here apart from those the
        // in-process tests write.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
        {
            File.Copy(file, Path.Combine(install, Path.GetFileName(file)));
        }
        var userConfig = Phone.UserConfig();
        // An empty SIP-Server makes the first registration fail.
        userConfig["SIP-Server"] = "";
        File.WriteAllText(Path.Combine(install, "user-config.json"), userConfig.ToString());
        File.WriteAllText(Path.Combine(install, "config.json"), "{\"OpenAIURL\":\"http://localhost:3000\"}");

        var start = new ProcessStartInfo("dotnet", Path.Combine(install, "AI-Phone.dll")) { RedirectStandardOutput = true, WorkingDirectory = install };
        start.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(install, "data")).FullName;
        start.Environment["OZEKI_CALLS_DIR"] = Path.Combine(install, "calls");
        var output = new StringBuilder();
        using var program = Process.Start(start);
        // The handler is attached before BeginOutputReadLine, so no output line is missed.
        program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
        program.BeginOutputReadLine();
        string Output() { lock (output) return output.ToString(); }
        async Task<int> WaitFor(string text, int after, int seconds)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(200))
            {
                int at = Output().IndexOf(text, after);
                if (at >= 0) return at;
            }
            throw new TimeoutException("Not logged: " + text + "\n" + Output());
        }

        try
        {
            int failed = await WaitFor("Registration failed!", 0, 40);
            // The fixed user config is read when the watchdog loads the program again.
            userConfig["SIP-Server"] = "sip.localhost";
            File.WriteAllText(Path.Combine(install, "user-config.json"), userConfig.ToString());

            // The search starts after the failure. 70 s covers the watchdog's one-minute period.
            int restart = await WaitFor("Restarting SoftphoneProgram ...", failed, 70);
            await WaitFor("Program PhoneAssistantOzeki loaded", restart, 10);
            await WaitFor("Registration succeeded - Online!", restart, 10);
            // Waits past another watchdog minute. Skipping 10 characters past the restart found
            // above keeps that line itself from matching, so any further restart fails the test.
            await Task.Delay(65 * 1000);
            Assert.DoesNotContain("Restarting SoftphoneProgram ...", Output().Substring(restart + 10));
        }
        finally
        {
            // Kill(true) ends the whole process tree, even when an assertion has failed.
            program.Kill(true);
        }
    }
}
