// Stand-in for the OpenAI-DotNet library (RageAgainstThePixel, NuGet "OpenAI-DotNet"), NOT the real library.
// Only the members AI-Phone calls, written from its call sites. It speaks real HTTP to the OpenAI REST API
// at the address given to OpenAIClient (default https://api.openai.com).
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OpenAI.Audio;
using OpenAI.Chat;
using OpenAI.Embeddings;

namespace OpenAI
{
    public sealed class OpenAIAuthentication
    {
        // organization and projectId are accepted and ignored (the program passes "" and null).
        public OpenAIAuthentication(string apiKey, string organization = null, string projectId = null) => ApiKey = apiKey;
        public string ApiKey { get; }
    }

    public sealed class OpenAIClient : IDisposable
    {
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        private readonly string baseUrl;

        /// <param name="domain">Server address, e.g. "https://api.openai.com" or "http://localhost:3000"
        /// (a trailing "/" or "/v1" is dropped; "/v1/..." is added per call). This parameter is the
        /// stand-in's way to point the client at another server.</param>
        public OpenAIClient(OpenAIAuthentication authentication, string domain = "https://api.openai.com")
        {
            OpenAIAuthentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
            string d = string.IsNullOrWhiteSpace(domain) ? "https://api.openai.com" : domain.Trim().TrimEnd('/');
            if (d.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) d = d[..^3];
            baseUrl = d + "/v1/";
            http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + authentication.ApiKey);
            ChatEndpoint = new ChatEndpoint(this);
            AudioEndpoint = new AudioEndpoint(this);
            EmbeddingsEndpoint = new EmbeddingsEndpoint(this);
        }

        public OpenAIAuthentication OpenAIAuthentication { get; }
        public ChatEndpoint ChatEndpoint { get; }
        public AudioEndpoint AudioEndpoint { get; }
        public EmbeddingsEndpoint EmbeddingsEndpoint { get; }

        public void Dispose() => http.Dispose();

        /// POSTs the content to {domain}/v1/{path}; a non-success status throws HttpRequestException.
        internal async Task<byte[]> PostAsync(string path, HttpContent content, CancellationToken ct)
        {
            using var response = await http.PostAsync(baseUrl + path, content, ct).ConfigureAwait(false);
            byte[] body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"POST {path} failed: {(int)response.StatusCode} {response.ReasonPhrase}: {Encoding.UTF8.GetString(body)}",
                    null, response.StatusCode);
            return body;
        }

        internal Task<byte[]> PostJsonAsync(string path, JsonObject body, CancellationToken ct) =>
            PostAsync(path, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);

        internal static JsonElement ParseJson(byte[] body)
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }

        /// e.name when e is an object holding a value of that kind.
        internal static bool Get(JsonElement e, string name, JsonValueKind kind, out JsonElement value)
        {
            value = default;
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out value) && value.ValueKind == kind;
        }
    }
}

namespace OpenAI.Assistants
{
    /// Nothing of the Assistants API is called (the program talks to /v1/threads itself);
    /// this empty type only makes `using OpenAI.Assistants;` compile.
    public static class AssistantsNamespace { }
}

namespace OpenAI.Models
{
    public sealed class Model
    {
        public Model(string id) => Id = id;
        public string Id { get; }
        /// <summary>
        /// Only these two named models exist here, while OpenAI-DotNet's Model has many more. Other
        /// ids reach requests as plain strings through the implicit conversion.
        /// </summary>
        public static Model GPT4 { get; } = new Model("gpt-4");
        public static Model Embedding_Ada_002 { get; } = new Model("text-embedding-ada-002");

        public static implicit operator string(Model model) => model?.Id;
        public static implicit operator Model(string id) => id == null ? null : new Model(id);
        public override string ToString() => Id;
    }
}

namespace OpenAI.Chat
{
    /// <summary>
    /// There is no Tool role here, unlike OpenAI-DotNet's Role, so a reply with a role this enum
    /// lacks is read as Assistant.
    /// </summary>
    public enum Role { System, User, Assistant }

    public sealed class Message
    {
        public Message(Role role, string content, string name = null) => (Role, Content, Name) = (role, content, name);
        public Role Role { get; }
        public string Content { get; }
        public string Name { get; }
    }

    public sealed class ChatRequest
    {
        /// <summary>
        /// Takes only messages and model. OpenAI-DotNet's ChatRequest also takes temperature, tools
        /// and further options, none of which are sent here.
        /// </summary>
        public ChatRequest(IEnumerable<Message> messages, string model = null)
        {
            Messages = (messages ?? throw new ArgumentNullException(nameof(messages))).ToList();
            Model = string.IsNullOrWhiteSpace(model) ? "gpt-4o" : model;
        }

        public IReadOnlyList<Message> Messages { get; }
        public string Model { get; }
    }

    public sealed class Choice
    {
        internal Choice(Message message) => Message = message;
        public Message Message { get; }
        public override string ToString() => Message?.Content ?? string.Empty;
        public static implicit operator string(Choice choice) => choice?.Message?.Content;
    }

    public sealed class ChatResponse
    {
        /// <summary>
        /// Keeps only the choices, while OpenAI-DotNet's ChatResponse also exposes Id, Model and
        /// Usage.
        /// </summary>
        internal ChatResponse(IReadOnlyList<Choice> choices) => Choices = choices;
        public IReadOnlyList<Choice> Choices { get; }
        public Choice FirstChoice => Choices.Count > 0 ? Choices[0] : null;
    }

    public sealed class ChatEndpoint
    {
        private readonly OpenAIClient client;
        internal ChatEndpoint(OpenAIClient client) => this.client = client;

        public async Task<ChatResponse> GetCompletionAsync(ChatRequest chatRequest, CancellationToken cancellationToken = default)
        {
            var messages = new JsonArray();
            foreach (var m in chatRequest.Messages)
            {
                var jm = new JsonObject { ["role"] = m.Role.ToString().ToLowerInvariant(), ["content"] = m.Content };
                if (!string.IsNullOrEmpty(m.Name)) jm["name"] = m.Name;
                messages.Add(jm);
            }
            var body = new JsonObject { ["model"] = chatRequest.Model, ["messages"] = messages };
            var root = OpenAIClient.ParseJson(await client.PostJsonAsync("chat/completions", body, cancellationToken).ConfigureAwait(false));

            var choices = new List<Choice>();
            if (OpenAIClient.Get(root, "choices", JsonValueKind.Array, out var jc))
                foreach (var c in jc.EnumerateArray())
                {
                    OpenAIClient.Get(c, "message", JsonValueKind.Object, out var msg);
                    var role = OpenAIClient.Get(msg, "role", JsonValueKind.String, out var r)
                        && Enum.TryParse<Role>(r.GetString(), true, out var parsed) ? parsed : Role.Assistant;
                    // Only string content is read, so array content gives null. Tool calls in the
                    // reply are dropped, unlike OpenAI-DotNet's Message, which carries them as
                    // ToolCalls.
                    var content = OpenAIClient.Get(msg, "content", JsonValueKind.String, out var t) ? t.GetString() : null;
                    choices.Add(new Choice(new Message(role, content)));
                }
            return new ChatResponse(choices);
        }
    }
}

namespace OpenAI.Audio
{
    /// <summary>
    /// Only Nova is here, while OpenAI-DotNet's SpeechVoice also has Alloy, Echo, Fable, Onyx and
    /// Shimmer.
    /// </summary>
    public enum SpeechVoice { Nova }
    /// <summary>
    /// Lacks the Opus, AAC and Flac formats of OpenAI-DotNet's SpeechResponseFormat.
    /// </summary>
    public enum SpeechResponseFormat { MP3, Wav, PCM }

    public sealed class SpeechRequest
    {
        public SpeechRequest(string input, Models.Model model = null, SpeechVoice voice = SpeechVoice.Nova,
            SpeechResponseFormat responseFormat = SpeechResponseFormat.MP3, float? speed = null)
            => (Input, Model, Voice, ResponseFormat, Speed) =
               (input, string.IsNullOrWhiteSpace(model) ? "tts-1" : model, voice, responseFormat, speed);
        public string Input { get; }
        public string Model { get; }
        public SpeechVoice Voice { get; }
        public SpeechResponseFormat ResponseFormat { get; }
        public float? Speed { get; }
    }

    public sealed class AudioTranscriptionRequest
    {
        /// <summary>
        /// Takes no prompt, temperature or response format, all of which OpenAI-DotNet's request
        /// accepts. The upload here always asks for a JSON answer.
        /// </summary>
        public AudioTranscriptionRequest(string fullPath, string model = null, string language = null)
            => (FullPath, Model, Language) = (fullPath, string.IsNullOrWhiteSpace(model) ? "whisper-1" : model, language);
        public string FullPath { get; }
        public string Model { get; }
        public string Language { get; }
    }

    public sealed class AudioEndpoint
    {
        private readonly OpenAIClient client;
        internal AudioEndpoint(OpenAIClient client) => this.client = client;

        /// Returns the whole audio body; the callback (if any) gets it once, as a single chunk.
        public async Task<ReadOnlyMemory<byte>> CreateSpeechAsync(SpeechRequest request,
            Func<ReadOnlyMemory<byte>, Task> chunkCallback = null, CancellationToken cancellationToken = default)
        {
            var body = new JsonObject { ["model"] = request.Model, ["input"] = request.Input,
                ["voice"] = request.Voice.ToString().ToLowerInvariant(), ["response_format"] = request.ResponseFormat.ToString().ToLowerInvariant() };
            if (request.Speed.HasValue) body["speed"] = request.Speed.Value;
            ReadOnlyMemory<byte> audio = await client.PostJsonAsync("audio/speech", body, cancellationToken).ConfigureAwait(false);
            if (chunkCallback != null) await chunkCallback(audio).ConfigureAwait(false);
            return audio;
        }

        /// Multipart upload of the file; returns the "text" of the JSON answer.
        public async Task<string> CreateTranscriptionTextAsync(AudioTranscriptionRequest request, CancellationToken cancellationToken = default)
        {
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(await File.ReadAllBytesAsync(request.FullPath, cancellationToken).ConfigureAwait(false));
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            AddPart(form, file, "file", Path.GetFileName(request.FullPath));
            AddPart(form, new StringContent(request.Model), "model");
            if (!string.IsNullOrWhiteSpace(request.Language)) AddPart(form, new StringContent(request.Language), "language");
            AddPart(form, new StringContent("json"), "response_format");
            var root = OpenAIClient.ParseJson(await client.PostAsync("audio/transcriptions", form, cancellationToken).ConfigureAwait(false));
            return OpenAIClient.Get(root, "text", JsonValueKind.String, out var t) ? t.GetString() : "";
        }

        // Quoted name/filename (form.Add(content, name) would write them unquoted).
        private static void AddPart(MultipartFormDataContent form, HttpContent content, string name, string fileName = null)
        {
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                { Name = $"\"{name}\"", FileName = fileName == null ? null : $"\"{fileName.Replace("\"", "")}\"" };
            form.Add(content);
        }
    }
}

namespace OpenAI.Embeddings
{
    public sealed class Datum
    {
        internal Datum(int index, IReadOnlyList<double> embedding) => (Index, Embedding) = (index, embedding);
        public int Index { get; }
        public IReadOnlyList<double> Embedding { get; }
    }

    public sealed class EmbeddingsResponse
    {
        internal EmbeddingsResponse(IReadOnlyList<Datum> data) => Data = data;
        public IReadOnlyList<Datum> Data { get; }
    }

    public sealed class EmbeddingsEndpoint
    {
        private readonly OpenAIClient client;
        internal EmbeddingsEndpoint(OpenAIClient client) => this.client = client;

        public async Task<EmbeddingsResponse> CreateEmbeddingAsync(string input, string model = null, CancellationToken cancellationToken = default)
        {
            var body = new JsonObject { ["input"] = input, ["model"] = string.IsNullOrWhiteSpace(model) ? "text-embedding-ada-002" : model };
            var root = OpenAIClient.ParseJson(await client.PostJsonAsync("embeddings", body, cancellationToken).ConfigureAwait(false));
            var data = new List<Datum>();
            if (OpenAIClient.Get(root, "data", JsonValueKind.Array, out var jd))
                foreach (var d in jd.EnumerateArray())
                {
                    var vector = OpenAIClient.Get(d, "embedding", JsonValueKind.Array, out var e)
                        ? e.EnumerateArray().Select(x => x.GetDouble()).ToArray() : null;
                    data.Add(new Datum(OpenAIClient.Get(d, "index", JsonValueKind.Number, out var i) ? i.GetInt32() : data.Count, vector));
                }
            return new EmbeddingsResponse(data);
        }
    }
}
