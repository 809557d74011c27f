// Stands in for the OpenAI Realtime API (beta protocol, websocket /v1/realtime): server-side voice detection
// on the caller's PCM16 24 kHz audio, transcription of the tone code, and the answer spoken back in tone code
// as audio deltas, or a function call when a tool fits.
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

/// <summary>
/// Answers Realtime API events over one websocket, detecting speech by loudness and reading and
/// speaking tone code instead of using speech models, with only part of the real event sequence.
/// </summary>
internal sealed class RealtimeSession
{
    const int Rate = 24000, FrameSamples = Rate / 50, FrameMs = 20, PrerollFrames = 5, DeltaBytes = Rate / 10 * 2; // 100 ms deltas
    const double VoiceRms = 0.01;
    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }; // umlauts as they are

    readonly WebSocket ws;
    readonly CancellationToken stop;
    readonly JsonObject session = new()
    {
        ["id"] = $"sess_{Guid.NewGuid():N}", ["object"] = "realtime.session", ["modalities"] = new JsonArray("text", "audio"),
        ["input_audio_format"] = "pcm16", ["output_audio_format"] = "pcm16",
        ["turn_detection"] = new JsonObject { ["type"] = "server_vad", ["silence_duration_ms"] = 800 },
    };
    JsonArray tools;
    int silenceMs = 800, quietMs, ids;
    long received; // samples received, for the event times
    bool speaking;
    readonly List<float> partial = new(), speech = new();
    readonly Queue<float[]> preroll = new();
    string lastUserText, functionOutput;
    readonly Dictionary<string, int> unlogged = new();

    RealtimeSession(WebSocket ws, CancellationToken stop) { this.ws = ws; this.stop = stop; }

    public static async Task Handle(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { await OpenAIRest.Error(400, "Expected a websocket upgrade").ExecuteAsync(ctx); return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        Services.Log($"realtime connected, model={ctx.Request.Query["model"]}");
        var stop = ctx.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        try { await new RealtimeSession(ws, stop).Run(); }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException) { Services.Log($"realtime ended: {e.Message}"); }
    }

    async Task Run()
    {
        await Send(new JsonObject { ["type"] = "session.created", ["session"] = session.DeepClone() });
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, stop);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                Note("<-", "close");
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", stop);
                break;
            }
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            JsonObject ev = null;
            try { ev = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            if (ev == null) { await SendError("invalid_json", "The event is not a JSON object"); continue; }
            await OnEvent(ev);
        }
        Flush();
    }

    async Task OnEvent(JsonObject ev)
    {
        string type = (string)ev["type"];
        Note("<-", type);
        switch (type)
        {
            case "session.update":
                if (ev["session"] is JsonObject update)
                {
                    foreach (var (key, value) in update) session[key] = value?.DeepClone();
                    if (update.ContainsKey("tools")) tools = update["tools"] as JsonArray;
                    silenceMs = (int?)(double?)update["turn_detection"]?["silence_duration_ms"] ?? silenceMs;
                }
                await Send(new JsonObject { ["type"] = "session.updated", ["session"] = session.DeepClone() });
                break;
            case "input_audio_buffer.append":
                byte[] pcm;
                try { pcm = Convert.FromBase64String((string)ev["audio"] ?? ""); }
                catch (FormatException) { await SendError("invalid_audio", "audio is not base64"); break; }
                for (int i = 0; i + 1 < pcm.Length; i += 2) partial.Add(BitConverter.ToInt16(pcm, i) / 32768f);
                while (partial.Count >= FrameSamples)
                {
                    var frame = partial.GetRange(0, FrameSamples).ToArray();
                    partial.RemoveRange(0, FrameSamples);
                    received += FrameSamples;
                    await OnFrame(frame);
                }
                break;
            case "input_audio_buffer.clear":
                partial.Clear(); speech.Clear(); speaking = false;
                await Send(new JsonObject { ["type"] = "input_audio_buffer.cleared" });
                break;
            case "conversation.item.create":
                var item = ev["item"]?.DeepClone() as JsonObject ?? new JsonObject();
                item["id"] ??= $"item_{++ids}";
                if ((string)item["type"] == "function_call_output") functionOutput = (string)item["output"] ?? "";
                else if ((string)item["role"] == "user") lastUserText = OpenAIRest.TextOf(item["content"]) ?? lastUserText;
                await Send(new JsonObject { ["type"] = "conversation.item.created", ["item"] = item });
                break;
            case "response.create":
                // The event's response settings, such as instructions, are ignored here; the real
                // API applies them.
                var reply = functionOutput != null ? Assistant.ToolResult(functionOutput) : Assistant.Answer(lastUserText); // words, no tools
                functionOutput = null;
                await Respond(reply);
                break;
            // Does nothing in this stub; the real API cancels a response in progress.
            case "response.cancel":
                break;
            // Other client events, such as input_audio_buffer.commit or
            // conversation.item.truncate, get an invalid_event error here, while the real API
            // accepts them.
            default:
                await SendError("invalid_event", $"Unknown event type '{type}'");
                break;
        }
    }

    /// <summary>The volume detector: 20 ms frames, voice while the RMS is above VoiceRms; a turn ends after silenceMs of silence.</summary>
    async Task OnFrame(float[] frame)
    {
        // Of turn_detection only silence_duration_ms is read; the threshold and prefix_padding_ms
        // that the real server_vad takes are ignored, and voice is just an RMS above 0.01.
        bool voice = Math.Sqrt(frame.Sum(x => x * x) / frame.Length) > VoiceRms;
        if (!speaking)
        {
            preroll.Enqueue(frame);
            if (preroll.Count > PrerollFrames) preroll.Dequeue();
            if (!voice) return;
            speaking = true;
            quietMs = 0;
            speech.Clear();
            foreach (var f in preroll) speech.AddRange(f);
            preroll.Clear();
            await Send(new JsonObject { ["type"] = "input_audio_buffer.speech_started", ["audio_start_ms"] = received / (Rate / 1000), ["item_id"] = $"item_{ids + 1}" });
            return;
        }
        speech.AddRange(frame);
        quietMs = voice ? 0 : quietMs + FrameMs;
        if (quietMs < silenceMs) return;

        speaking = false;
        string itemId = $"item_{++ids}";
        await Send(new JsonObject { ["type"] = "input_audio_buffer.speech_stopped", ["audio_end_ms"] = received / (Rate / 1000), ["item_id"] = itemId });
        // The real API sends input_audio_buffer.committed and conversation.item.created here, and
        // a transcript only when input_audio_transcription is set; this stub skips both events and
        // always transcribes.
        string transcript = OpenAIRest.Lines(ToneCode.Decode(speech.ToArray(), Rate));
        speech.Clear();
        if (transcript.Length == 0)
        {
            await Send(new JsonObject
            {
                ["type"] = "conversation.item.input_audio_transcription.failed", ["item_id"] = itemId, ["content_index"] = 0,
                ["error"] = new JsonObject { ["type"] = "transcription_error", ["code"] = "audio_unintelligible", ["message"] = "No speech could be read from the audio" },
            });
            return;
        }
        await Send(new JsonObject { ["type"] = "conversation.item.input_audio_transcription.completed", ["item_id"] = itemId, ["content_index"] = 0, ["transcript"] = transcript });
        lastUserText = transcript;
        await Respond(Assistant.Answer(transcript, tools));
    }

    async Task Respond(Reply reply)
    {
        string responseId = $"resp_{++ids}", itemId = $"item_{++ids}";
        JsonObject Event(string type) => new() { ["type"] = type, ["response_id"] = responseId, ["item_id"] = itemId, ["output_index"] = 0 };
        await Send(new JsonObject { ["type"] = "response.created", ["response"] = new JsonObject { ["id"] = responseId, ["status"] = "in_progress" } });
        // A function call arrives only as its arguments.done event, without the output item and
        // argument delta events the real API sends first.
        if (reply.Tool != null)
        {
            var call = Event("response.function_call_arguments.done");
            call["call_id"] = $"call_{ids}";
            call["name"] = reply.Tool;
            call["arguments"] = reply.Args.ToJsonString(Plain);
            await Send(call);
        }
        else
        {
            byte[] pcm = OpenAIRest.Pcm16(ToneCode.Encode(reply.Text, Rate));
            for (int at = 0; at < pcm.Length; at += DeltaBytes)
            {
                var delta = Event("response.audio.delta");
                delta["delta"] = Convert.ToBase64String(pcm, at, Math.Min(DeltaBytes, pcm.Length - at));
                await Send(delta);
            }
            await Send(Event("response.audio.done"));
            var done = Event("response.audio_transcript.done");
            done["transcript"] = reply.Text;
            await Send(done);
        }
        await Send(new JsonObject { ["type"] = "response.done", ["response"] = new JsonObject { ["id"] = responseId, ["status"] = "completed" } });
    }

    Task SendError(string code, string message) =>
        Send(new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = code, ["message"] = message } });

    async Task Send(JsonObject ev)
    {
        ev["event_id"] = $"event_{Guid.NewGuid():N}";
        Note("->", (string)ev["type"], ev);
        await ws.SendAsync(Encoding.UTF8.GetBytes(ev.ToJsonString(Plain)), WebSocketMessageType.Text, true, stop);
    }

    /// <summary>Logs an event (type, and what was heard or said); the many audio events are counted and logged as one line.</summary>
    void Note(string direction, string type, JsonObject ev = null)
    {
        if (type is "input_audio_buffer.append" or "response.audio.delta")
        {
            unlogged[$"{direction} {type}"] = unlogged.GetValueOrDefault($"{direction} {type}") + 1;
            return;
        }
        Flush();
        string detail = ev?["transcript"] is { } t ? $" '{t}'" : ev?["arguments"] is { } a ? $" {ev["name"]} {a}" : "";
        Services.Log($"realtime {direction} {type}{detail}");
    }

    void Flush()
    {
        foreach (var (key, count) in unlogged) Services.Log($"realtime {key} x{count}");
        unlogged.Clear();
    }
}
