using System.Net.Http.Headers;
using System.Net.Http;

public enum LogType
{
    System,
    Error,
    Info,
    STT,
    TTS,
    LLM,
    Internal,
}
