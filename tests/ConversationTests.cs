/*
 * Places calls and compares what the caller heard, decoded one line per utterance, with the
 * expected answers. The replies echo the recognized text after "Sie sagten: ", and they follow the
 * intro "Hallo" that Phone.UserConfig sets. The tests vary the speech services, the assistant
 * address, the program type and the OpenAI address, and they read the log for intro updates,
 * requests and repeated listening.
 */
using Xunit;

/// <summary>Intro, classic conversation, Flowise assistant: calls placed in the calls folder, answers read back.</summary>
[Collection("Program")]
public class ConversationTests
{
    [Theory]
    [InlineData("openAI")]
    [InlineData("microsoft")]
    public async Task IntroIsSpokenOncePerChangeAndPlayedOnAnswer(string tts)
    {
        // The tick remainder gives the intro a value from 0 to 999, so the first start has a
        // changed intro to speak and store.
        string intro = "Willkommen " + tts + " " + DateTime.Now.Ticks % 1000;
        Action<SimpleJSON.JSONNode> change = config => { config["TTS-Service"] = tts; config["Assistant-Intro"] = intro; };
        using (var phone = await Phone.Started(change))
        {
            Assert.Contains("Assistant intro speech updated!", phone.Log);
            phone.Call("0301", "Hallo");
            // The intro is heard first and the echo second.
            Assert.Equal(new[] { intro, "Sie sagten: Hallo" }, await phone.Heard("0301"));
        }
        // A second start with the same change finds the stored intro current.
        using var again = await Phone.Started(change);
        Assert.Contains("Assistant-Intro is up to date", again.Log);
    }

    [Fact]
    public async Task CallerIsAnsweredTurnByTurn()
    {
        using var phone = await Phone.Started();
        // With two texts, Call writes 0302.1.wav and 0302.2.wav, and the answers are expected in
        // that order.
        phone.Call("0302", "Guten Tag", "Wie spaet ist es?");
        Assert.Equal(new[] { "Hallo", "Sie sagten: Guten Tag", "Sie sagten: Wie spaet ist es?" }, await phone.Heard("0302"));
    }

    [Fact]
    public async Task SpeechIsRecognisedThroughMicrosoft()
    {
        using var phone = await Phone.Started(config => config["STT-Service"] = "microsoft");
        phone.Call("0303", "Guten Tag");
        Assert.Equal(new[] { "Hallo", "Sie sagten: Guten Tag" }, await phone.Heard("0303"));
    }

    [Theory]
    [InlineData("Flowise-URL", "/api/v1/prediction/flow-1")]
    [InlineData("n8n-URL", "/webhook/n8n-1")]
    public async Task AnswerComesFromTheAssistantWhoseAddressIsSet(string key, string path)
    {
        using var phone = await Phone.Started(config => config[key] = "http://localhost:3000" + path);
        phone.Call("0304", "Guten Tag");
        Assert.Equal(new[] { "Hallo", "Sie sagten: Guten Tag" }, await phone.Heard("0304"));
        // The POST to the set path and the absence of any chat-completions request show that the
        // answer came from the assistant at that address.
        Assert.Contains("POST " + path + " -> 200", phone.Log);
        Assert.DoesNotContain("/v1/chat/completions", phone.Log);
    }

    [Fact]
    public async Task SpeechWithoutWordsPlaysTheApology()
    {
        using var phone = await Phone.Started();
        // 4000 samples at 8 kHz give 0.5 s of audio.
        var click = new float[4000];
        // 160 samples at 8 kHz last 20 ms, which is under the 30 ms a tone needs, so no text is
        // recognized.
        for (int i = 1000; i < 1160; i++) click[i] = (float)(0.5 * Math.Sin(i * 0.8));
        phone.Call("0305", click);
        await phone.WaitForEvent("0305", "play entschuldige-ich-konnte-deine-anfrage-nicht-verstehen.mp3");
    }

    [Fact]
    public async Task FlowiseAssistantAnswersFromFlowise()
    {
        var userData = Phone.UserConfig();
        // The program type is set only in the backend data.
        userData["programType"] = "FlowiseAssistant";
        using var phone = await Phone.Start(Phone.UserConfig(), Phone.PutOnBackend(userData));
        await phone.WaitForLog("Registration succeeded - Online!");
        phone.Call("0306", "Guten Tag");
        Assert.Equal(new[] { "Hallo", "Sie sagten: Guten Tag" }, await phone.Heard("0306"));
        Assert.Contains("POST /api/v1/prediction/ -> 200", phone.Log);
    }

    [Fact]
    public async Task FlowiseAssistantListensAgainWhenSpeechToTextFails()
    {
        var userData = Phone.UserConfig();
        userData["programType"] = "FlowiseAssistant";
        userData["TTS-Service"] = "microsoft";
        // The OpenAI address is port 9 on localhost, while speech output is set to microsoft.
        using var phone = await Phone.Start(Phone.UserConfig(), Phone.PutOnBackend(userData), "http://localhost:9");
        await phone.WaitForLog("Registration succeeded - Online!");
        phone.Call("0307", "Guten Tag", "Hallo");
        await phone.Heard("0307");
        // Splitting on the phrase yields one more piece than there are occurrences: "a Capturing
        // voice b Capturing voice c" gives 3 pieces, which means 2 captures.
        Assert.Equal(2, phone.Log.Split("Capturing voice").Length - 1);
    }
}
