using OpenAI.Audio;

/// <summary>
/// The program's own settings: defaults, machine settings from the install config.json, and the values
/// that the backend's user data names (taken over by SimpleJSON.JSONNode.ParseAndPopulateConfig).
/// </summary>
public static class Config
{
    public enum AnswerTypes { LLM }

    public static bool debugMode = false;
#if DEBUG
    public static bool debugBuild = true;
#else
    public static bool debugBuild = false;
#endif
    public static bool saveRawJson = false;
    public static bool useDefaultUserKey = false;
    public static string userKey = "";
    public static bool useDefaultOpenAIKey = false;
    public static string openAIKey = "";
    public static string programType = "PhoneAssistantOzeki";
    public static bool makeOutboundCalls = false;
    public static string serviceId = "";
    public static AnswerTypes answerType = AnswerTypes.LLM;
    public static bool useAssistant = false;
    public static string assistantId = "";
    public static bool holdOnAttendedTransfer = false;
    public static bool sendUserRequestToBackend = false;
    public static bool useOfflineTTS = false;

    /// <summary>The backend address that a user key is appended to (install config.json "ApiURL").</summary>
    public static string GetApiURL()
    {
        return Tools.GetConfigValue("ApiURL");
    }

    /// <summary>The OpenAI address for REST and realtime calls (install config.json "OpenAIURL").</summary>
    public static string GetOpenAIURL()
    {
        string url = Tools.GetConfigValue("OpenAIURL");
        return string.IsNullOrWhiteSpace(url) ? "https://api.openai.com" : url.TrimEnd('/');
    }

    public static bool UseRealtimeAPI()
    {
        return Tools.GetConfigValue("UseRealtimeAPI") == "true";
    }

    public static bool UseRealtime(SimpleJSON.JSONNode userData)
    {
        return userData != null && userData["UseRealtimeAPI"].AsBool;
    }

    public static string GetChatModel(User user)
    {
        var chatModel = (string)OpenAI.Models.Model.GPT4;
        if (user.config != null && user.getConfigValue("ChatModel") != null)
        {
            var chatModels = new List<string>
            {
                "gpt-4o",
                "gpt-4o-2024-05-13",
                "gpt-4-turbo",
                "gpt-4-turbo-2024-04-09",
                "gpt-4-turbo-preview",
                "gpt-4-0125-preview",
                "gpt-4-1106-preview",
                "gpt-4-vision-preview",
                "gpt-4-1106-vision-preview",
                "gpt-4",
                "gpt-4-0613",
                "gpt-4-32k",
                "gpt-4-32k-0613",
                "gpt-3.5-turbo-0125",
                "gpt-3.5-turbo",
                "gpt-3.5-turbo-1106",
                "gpt-3.5-turbo-instruct",
                "gpt-3.5-turbo-16k",
                "gpt-3.5-turbo-0613",
                "gpt-3.5-turbo-16k-0613"
            };
            if (chatModels.Contains(user.getConfigValue("ChatModel")))
            {
                chatModel = user.getConfigValue("ChatModel");
            }
        }
        return chatModel;
    }

    public static string GetRealtimeChatModel(User user)
    {
        return "gpt-4o-mini-realtime-preview-2024-12-17";
    }

    public static string GetVoice()
    {
        return "shimmer";
    }

    public static SpeechVoice GetSpeechVoice()
    {
        return SpeechVoice.Nova;
    }

    public static int GetChunkSize()
    {
        return GetConfigNumber("ChunkSize");
    }

    public static int GetChunkSendDelay()
    {
        return GetConfigNumber("ChunkSendDelay");
    }

    static int GetConfigNumber(string id)
    {
        return int.TryParse(Tools.GetConfigValue(id), out int value) ? value : 0;
    }
}
