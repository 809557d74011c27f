/*
 * Holds one parsed JSON settings tree in config and answers typed questions about it. Every
 * settings getter reads config anew on each call, so a reload through UpdateUserData changes what
 * later calls return. promptXT is the exception: it is copied once per load. String settings pass
 * through GetSetting, which maps blank or literal "null" values to a fallback, and the number
 * getters build on it. Until a load succeeds, or after Dispose, config is null, so strings give
 * their fallbacks and flags give false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using OpenAI.Audio;
using SimpleJSON;

/// <summary>
/// The user data of this line: from the backend by the user key, or from the install user-config.json
/// when there is no user key (the same sources as Worker.LoadUserData), with the settings read from it.
/// </summary>
public class User
{
    public JSONNode config;
    public JSONNode updateConfig;
    public string promptXT = "";
    private ISoftphoneProgram phoneAssistant;

    public void SetPhoneAssistant(ISoftphoneProgram phoneAssistant)
    {
        this.phoneAssistant = phoneAssistant;
    }

    public async Task LoadConfigAsync()
    {
        try
        {
            string userKey = Tools.GetUserKey();
            string json;
            if (string.IsNullOrWhiteSpace(userKey))
            {
                json = await File.ReadAllTextAsync(Path.Combine(Tools.applicationInstallPath, "user-config.json"));
            }
            else
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The key is appended right after the API URL with no separator or escaping, so
                // the URL from Config has to end where the key belongs.
                json = await httpClient.GetStringAsync(Config.GetApiURL() + userKey);
            }
            // config is replaced only after the text has been read and parsed, so a failed reload
            // keeps the previous settings and the previous promptXT.
            config = JSONNode.Parse(json);
            promptXT = GetSetting("promptXT");
        }
        catch (Exception ex)
        {
            Logging.Log("LoadConfigAsync exception: " + ex.Message, LogType.Error);
        }
    }

    /// <summary>Reloads the user data, so that changes made on the backend take effect with the next call.</summary>
    public Task UpdateUserData()
    {
        return LoadConfigAsync();
    }

    public bool ValidSettings()
    {
        // A username or password that is blank, whitespace or "null" counts as missing, because
        // GetSetting maps it to the empty fallback.
        return config != null && GetSetting("SIP-Benutzername") != "" && GetSetting("SIP-Passwort") != "";
    }

    public string getConfigValue(string key)
    {
        return config == null ? "" : config[key].Value;
    }

    /// <summary>A setting of the user data; a missing, empty or "null" value gives the fallback.</summary>
    private string GetSetting(string key, string fallback = "")
    {
        string value = getConfigValue(key);
        // Example: "SIP-Port" holding "null" or "  " gives the fallback, so GetSIPPort returns
        // 5060.
        return string.IsNullOrWhiteSpace(value) || value == "null" ? fallback : value;
    }

    private bool GetFlag(string key)
    {
        return config != null && config[key].AsBool;
    }

    private float GetNumber(string key, float fallback)
    {
        // Parsing uses the invariant culture with NumberStyles.Float, which allows no thousands
        // separator. "0.8" gives 0.8, but "0,8" fails, so GetTemperature falls back to 0.6.
        return float.TryParse(GetSetting(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
    }

    /// <summary>
    /// The cast truncates toward zero, so a value of "5060.9" gives port 5060.
    /// </summary>
    public int GetSIPPort() => (int)GetNumber("SIP-Port", 5060);
    public string GetOutboundProxy() => GetSetting("OutboundProxy");
    public string GetSTUNServer() => GetSetting("STUN-Server");
    /// <summary>
    /// The underscore key wins. The hyphen key is only its fallback, and when both are blank the
    /// result is an empty string.
    /// </summary>
    public string GetTURNServer() => GetSetting("TURN_Server", GetSetting("TURN-Server"));
    public string GetTURNServerUsername() => GetSetting("TURN-Username");
    public string GetTURNServerPassword() => GetSetting("TURN-Password");
    public string GetTransportType() => GetSetting("TransportType");
    public bool UseSRTP() => GetFlag("SRTP");
    public int GetKeepAliveInterval() => (int)GetNumber("KeepAliveInterval", 0);
    public string GetSTTService() => GetSetting("STT-Service", "openAI");
    public string GetTTSService() => GetSetting("TTS-Service", "openAI");
    /// <summary>
    /// Only the exact lower-case "wav" selects WAV. "WAV", any other text or no value gives MP3.
    /// </summary>
    public SpeechResponseFormat GetSpeechResponseFormat() => GetSetting("SpeechResponseFormat") == "wav" ? SpeechResponseFormat.Wav : SpeechResponseFormat.MP3;
    public bool UseWebLog() => GetFlag("WebLog");
    public string GetFlowiseURL() => GetSetting("Flowise-URL");
    public string GetN8nURL() => GetSetting("n8n-URL");
    public string GetLocalAiURL() => GetSetting("LocalAI-URL");
    public string GetMCPUrl() => GetSetting("MCP-URL");
    public string GetTransferType() => GetSetting("TransferType", "BlindTransfer");
    public bool GetForwardingThroughOpenAITool() => GetFlag("ForwardingThroughOpenAITool");
    public bool RealtimeAPIShouldSendWavFile() => GetFlag("RealtimeAPIShouldSendWavFile");
    public float GetTemperature() => GetNumber("Temperature", 0.6f);
    public float GetSpeedOfSpeech() => GetNumber("SpeedOfSpeech", 1f);
    public string GetTranscriptionLanguage() => GetSetting("TranscriptionLanguage", "de");

    public string GetMailingData(string key)
    {
        // Unlike GetSetting, this clears only the literal "null". Whitespace is returned as it is,
        // and there is no fallback value.
        string value = config == null ? "" : config["mailing"][key].Value;
        return value == "null" ? "" : value;
    }

    public bool UseMailCertificateValidation()
    {
        // Only a value equal to "false" in any letter case turns validation off. With no config,
        // or any other value, validation stays on.
        return config == null || config["mailing"]["certificateValidation"].Value.ToLower() != "false";
    }

    /// <summary>The message for the backend: the caller's text with the knowledge that fits it, when there is knowledge.</summary>
    public async Task<string> GetRequestMessage(string text, AIController aiController)
    {
        return aiController.UseKnowledge() ? await aiController.AddKnowledge(text) : text;
    }

    public void Dispose()
    {
        // After this every getter acts as it did before the first load: strings return their
        // fallbacks and flags return false.
        config = null;
        updateConfig = null;
        phoneAssistant = null;
    }
}
