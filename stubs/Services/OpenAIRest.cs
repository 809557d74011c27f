// Stands in for the OpenAI REST API: chat completions, audio speech (tone code), audio transcriptions
// (tone code read back from a WAV, refusing self-contradicting headers as real decoders do) and embeddings.
using System.Text;
using System.Text.Json.Nodes;
using NAudio.Lame;
using NAudio.Wave;

namespace StandIns;

internal static class OpenAIRest
{
    const int SpeechRate = 24000;
    static int ids;

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/chat/completions", Chat);
        app.MapPost("/v1/audio/speech", Speech);
        app.MapPost("/v1/audio/transcriptions", Transcribe);
        app.MapPost("/v1/embeddings", Embeddings);
    }

    public static IResult Error(int status, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error" } }, statusCode: status);

    /// <summary>The text of a message content: a string or a list of parts {type:"text", text}.</summary>
    public static string TextOf(JsonNode content) => content switch
    {
        JsonArray parts => string.Join(" ", parts.Select(p => (string)p?["text"] ?? (string)p?["transcript"]).Where(x => x != null)),
        JsonValue v when v.TryGetValue(out string s) => s,
        _ => null,
    };

    static async Task<IResult> Chat(HttpRequest req)
    {
        if (await Services.ReadJson(req) is not JsonObject body || body["messages"] is not JsonArray messages)
            return Error(400, "'messages' is required");
        string userText = TextOf(messages.LastOrDefault(m => (string)m?["role"] == "user")?["content"]) ?? "";
        // The answer depends only on the last user message: earlier messages, the system prompt,
        // tools and model are ignored, and no tool_calls are ever returned, unlike the OpenAI API,
        // which answers from the whole conversation and can call the tools it is offered.
        string answer = Assistant.Answer(userText).Text;
        // Tokens are counted as space-separated words, whereas the OpenAI API counts tokenizer
        // tokens, so these usage figures differ from real ones.
        int promptTokens = messages.Sum(m => (TextOf(m?["content"]) ?? "").Split(' ').Length);
        return Results.Json(new JsonObject
        {
            ["id"] = $"chatcmpl-{Interlocked.Increment(ref ids)}",
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = (string)body["model"] ?? "gpt-4o-mini",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                ["finish_reason"] = "stop",
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = answer.Split(' ').Length, ["total_tokens"] = promptTokens + answer.Split(' ').Length },
        });
    }

    static async Task<IResult> Speech(HttpRequest req)
    {
        // Only input is checked here; model and voice, which the OpenAI API requires, are not, and
        // voice and speed have no effect on the sound.
        if (await Services.ReadJson(req) is not JsonObject body || (string)body["input"] is not { Length: > 0 } input)
            return Error(400, "'input' is required");
        byte[] pcm = Pcm16(ToneCode.Encode(input, SpeechRate));
        // The opus, aac and flac formats, which the OpenAI API also offers, are refused here.
        return ((string)body["response_format"] ?? "mp3") switch
        {
            "mp3" => Results.Bytes(Mp3(pcm, SpeechRate), "audio/mpeg"),
            "wav" => Results.Bytes(Wav(pcm, SpeechRate), "audio/wav"),
            "pcm" => Results.Bytes(pcm, "audio/pcm"),
            var other => Error(400, $"response_format '{other}' is not supported here (mp3, wav, pcm)"),
        };
    }

    static async Task<IResult> Transcribe(HttpRequest req)
    {
        if (!req.HasFormContentType) return Error(400, "Expected multipart/form-data");
        var form = await req.ReadFormAsync();
        var file = form.Files.GetFile("file");
        if (file == null) return Error(400, "'file' is required");
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        // Only 16-bit PCM WAV is read here, and no model field is demanded, whereas the OpenAI API
        // also takes formats such as mp3, m4a and webm and requires a model.
        float[] samples = ReadWav(ms.ToArray(), out int rate);
        if (samples == null) return Error(400, "Invalid file format.");
        string text = Lines(ToneCode.Decode(samples, rate));
        return (string)form["response_format"] == "text"
            ? Results.Text(text, "text/plain")
            : Results.Json(new JsonObject { ["text"] = text });
    }

    static async Task<IResult> Embeddings(HttpRequest req)
    {
        var input = (await Services.ReadJson(req) as JsonObject)?["input"];
        var texts = input is JsonArray list ? list.Select(x => (string)x).ToList() : new List<string> { (string)input };
        if (input == null || texts.Any(string.IsNullOrEmpty)) return Error(400, "'input' is required");
        var data = new JsonArray();
        for (int i = 0; i < texts.Count; i++)
            data.Add(new JsonObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = new JsonArray(Embed(texts[i]).Select(d => (JsonNode)d).ToArray()) });
        int tokens = texts.Sum(t => t.Split(' ').Length);
        // The reply always names text-embedding-ada-002, whatever model was asked for, and its
        // vectors reflect only shared character trigrams, not meaning as a trained embedding
        // model's do.
        return Results.Json(new JsonObject
        {
            ["object"] = "list",
            ["data"] = data,
            ["model"] = "text-embedding-ada-002",
            ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens },
        });
    }

    /// <summary>A normalized hash vector of the character trigrams of the text (1536 dimensions, as ada-002).</summary>
    static double[] Embed(string text)
    {
        var v = new double[1536];
        string s = " " + text.ToLowerInvariant() + " ";
        for (int i = 0; i + 3 <= s.Length; i++)
        {
            uint h = 2166136261;
            foreach (char c in s.AsSpan(i, 3)) h = (h ^ c) * 16777619;
            v[h % 1536] += 1;
        }
        double norm = Math.Sqrt(v.Sum(x => x * x));
        return v.Select(x => x / norm).ToArray();
    }

    /// <summary>The decoded tone code as one line: utterances joined by a space.</summary>
    public static string Lines(string decoded) =>
        string.Join(" ", decoded.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Trim();

    public static byte[] Pcm16(float[] samples)
    {
        var pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)Math.Clamp(samples[i] * 32767f, -32768f, 32767f));
        return pcm;
    }

    static byte[] Mp3(byte[] pcm, int rate)
    {
        string path = Path.GetTempFileName();
        try
        {
            using (var writer = new LameMP3FileWriter(path, new WaveFormat(rate, 16, 1), LAMEPreset.STANDARD, null))
                writer.Write(pcm, 0, pcm.Length);
            return File.ReadAllBytes(path);
        }
        finally { File.Delete(path); }
    }

    static byte[] Wav(byte[] pcm, int rate)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>Mono samples of a 16-bit PCM WAV (channels averaged), or null when it is not one or its header contradicts itself.</summary>
    static float[] ReadWav(byte[] b, out int rate)
    {
        rate = 0;
        string Id(int at) => at + 4 <= b.Length ? Encoding.ASCII.GetString(b, at, 4) : "";
        if (Id(0) != "RIFF" || Id(8) != "WAVE") return null;
        int format = 0, channels = 0, byteRate = 0, blockAlign = 0, bits = 0, data = -1, length = 0;
        for (int pos = 12; pos + 8 <= b.Length;)
        {
            string id = Id(pos);
            int size = BitConverter.ToInt32(b, pos + 4);
            pos += 8;
            if (id == "fmt " && pos + 16 <= b.Length)
            {
                format = BitConverter.ToUInt16(b, pos); channels = BitConverter.ToInt16(b, pos + 2); rate = BitConverter.ToInt32(b, pos + 4);
                byteRate = BitConverter.ToInt32(b, pos + 8); blockAlign = BitConverter.ToInt16(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 14);
            }
            else if (id == "data")
            {
                data = pos;
                length = size <= 0 || size > b.Length - pos ? b.Length - pos : size; // a size left unwritten: read to the end
                break;
            }
            if (size < 0) return null;
            pos += size + (size & 1);
        }
        if ((format != 1 && format != 0xFFFE) || bits != 16 || channels < 1 || rate <= 0 || data < 0
            || blockAlign != channels * bits / 8 || byteRate != rate * blockAlign) return null;
        var samples = new float[length / blockAlign];
        for (int f = 0; f < samples.Length; f++)
        {
            int sum = 0;
            for (int c = 0; c < channels; c++) sum += BitConverter.ToInt16(b, data + f * blockAlign + c * 2);
            samples[f] = sum / (channels * 32768f);
        }
        return samples;
    }
}
