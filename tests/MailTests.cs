/*
 * Checks that messages are mailed. A caller says "Nachricht an <target>: <text>", and the test
 * waits for the prompt played to the caller. It then finds the mail among the files written to the
 * mails folder of the services data and checks the text, the caller's number and the subject
 * header. The failure cases expect the failure prompt, and the realtime case checks the tool
 * result that the caller heard last.
 */
using Xunit;

/// <summary>A message for an address or a listed number is mailed through the SMTP stand-in.</summary>
[Collection("Program")]
public class MailTests
{
    /// <summary>
    /// Polls every 100 ms for up to 10 s. Only files written at or after since are considered, so
    /// mails from earlier tests to the same address do not match. It returns the first such file
    /// that contains a To header for the address.
    /// </summary>
    static async Task<string> MailTo(string address, DateTime since)
    {
        string folder = Path.Combine(Phone.ServicesData, "mails");
        for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; await Task.Delay(100))
        {
            var mail = Directory.GetFiles(folder).Where(file => File.GetLastWriteTime(file) >= since).Select(File.ReadAllText).FirstOrDefault(text => text.Contains("To: " + address));
            if (mail != null) return mail;
        }
        throw new TimeoutException("No mail to " + address);
    }

    [Theory]
    [InlineData("max@firma.de", "max@firma.de")]
    [InlineData("300", "team@localhost.localdomain")]
    public async Task MessageIsMailedWithTheCallersNumber(string target, string address)
    {
        // The time is taken before the program starts, so a mail written at any point during this
        // test counts.
        var since = DateTime.Now;
        using var phone = await Phone.Started();
        phone.Call("0701", "Nachricht an " + target + ": Bitte zurueckrufen");
        await phone.WaitForEvent("0701", "play die-nachricht-wurde-uebermittelt.mp3");
        string mail = await MailTo(address, since);
        Assert.Contains("Bitte zurueckrufen", mail);
        Assert.Contains("Anrufernummer: 0701", mail);
        Assert.Contains("Subject: ", mail);
    }

    [Fact]
    public async Task RefusedLoginOrUntrustedCertificatePlaysTheFailurePrompt()
    {
        using (var phone = await Phone.Started(config => config["mailing"]["password"] = "wrong"))
        {
            phone.Call("0702", "Nachricht an max@firma.de: Bitte zurueckrufen");
            await phone.WaitForEvent("0702", "play die-nachricht-konnte-nicht-uebermittelt-werden.mp3");
        }
        // the certificate check turned off for that user is on again for the next
        using var checking = await Phone.Started(config => config["mailing"]["certificateValidation"] = "true");
        checking.Call("0704", "Nachricht an max@firma.de: Bitte zurueckrufen");
        await checking.WaitForEvent("0704", "play die-nachricht-konnte-nicht-uebermittelt-werden.mp3");
        // Log holds only output since this second program started, so the check concerns the call
        // made with certificate validation on.
        Assert.DoesNotContain("SMTP AUTH", checking.Log);
    }

    [Fact]
    public async Task RealtimeSendEmailToolMailsTheMessage()
    {
        var since = DateTime.Now;
        using var phone = await RealtimeTests.Started(config => config["ForwardingThroughOpenAITool"] = "true");
        phone.Call("0703", "Nachricht an max@firma.de: Bitte zurueckrufen");
        // The last utterance the caller heard is the result of the mail tool.
        Assert.Equal("Ergebnis: The email was sent successfully", (await phone.Heard("0703"))[^1]);
        Assert.Contains("Anrufernummer: 0703", await MailTo("max@firma.de", since));
    }
}
