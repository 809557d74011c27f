/*
 * Connects a phone call to the OpenAI Realtime API over a WebSocket and turns the exchange into
 * audio and call log entries. Caller audio comes in through AddAudioBytesToInputQueue, is
 * resampled and queued, and SendAudioLoop wraps each piece in an input_audio_buffer.append
 * message. ReceiveMessagesLoop joins incoming frames into JSON messages, and
 * HandleWebSocketMessage acts on each one by its "type". Reply audio is either cut into segments
 * that a paced loop hands to the phone assistant's audio streamer, or, in WAV mode, written into
 * short WAV files that play one after another. User transcripts, tool actions and assistant
 * transcripts are grouped into turns under turnLock so the call log lists them as user, actions,
 * assistant. Every socket send goes through SendMessageAsync, which lets only one send run at a
 * time.
 */
using Newtonsoft.Json.Linq;
using NAudio.Wave;
using OpenAI;
using OpenAI.Chat;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class AIControllerRealtimeAPI
{
    /// <summary>
    /// Caller audio after Tools.Resample48000to24000, filled by AddAudioBytesToInputQueue and
    /// drained by SendAudioLoop; it is a concurrent queue because the producer and the consumer run
    /// on different threads.
    /// </summary>
    ConcurrentQueue<byte[]> inputAudioQueue = new ConcurrentQueue<byte[]>();
    /// <summary>
    /// Reply audio segments for the dedicated send thread. AddAudioDelta fills it from the receive
    /// loop while ProcessAudioLoopOnThreadOzeki drains it on its own thread.
    /// </summary>
    ConcurrentQueue<byte[]> outputAudioQueueThread = new ConcurrentQueue<byte[]>();
    /// <summary>
    /// Reply audio segments for the non-thread path, read by ProcessAudioLoop and cleared when the
    /// caller starts speaking.
    /// </summary>
    Queue<byte[]> outputAudioQueue = new Queue<byte[]>();
    /// <summary>
    /// Default endpoint only; the constructor always replaces it with one built from configuration.
    /// </summary>
    string modelURI = "wss://api.openai.com/v1/realtime?model=gpt-4o-mini-realtime-preview-2024-12-17";
    ClientWebSocket client;
    public string prompt = "";
    private string apiKey = "";
    List<Message> dialog = new List<Message>();
    string audioResponseFileName = "audioResponse.wav";
    string audioResponseFilePath = "";
    /// <summary>
    /// Because this is constant true, every speech_started event drops reply audio that has not yet
    /// been sent.
    /// </summary>
    private const bool shouldInterruptResponse = true;
    // Settings:
    private bool shouldSendWavFile = false;
    private PhoneAssistantOzekiRealtimeAPI phoneAssistantOzeki;
	private int sessionId;
	/// <summary>
	/// The drain loops compare this with a byte count, so a value of 1 means each cycle takes
	/// exactly one non-empty queued segment.
	/// </summary>
	private const int MaxOutputQueueSize = 1; // Maximum size of the output queue before sending audio
    private const int OutputChunkDelay = 100; // Delay in milliseconds between sending audio chunks
    /// <summary>
    /// Volatile because the output loops read it on other threads; it stops a second output loop
    /// from starting.
    /// </summary>
    private volatile bool isProcessingOutputQueue = false;
	/// <summary>
	/// While true, AddAudioBytesToInputQueue drops caller audio and AddAudioDelta drops reply
	/// deltas instead of buffering them; tool calls and WAV playback set it.
	/// </summary>
	private bool isPaused = false;
	/// <summary>
	/// Keeps the intro greeting to the first session.updated; StopRealtimeAPI and Dispose reset it.
	/// </summary>
	private bool sessionInitialized = false;
	/// <summary>
	/// True while reply audio is flowing to the caller; the output loops switch it on when a
	/// segment is waiting and off when the queue runs empty.
	/// </summary>
	public bool isReceivingAudio = false;
    /// <summary>
    /// Guards currentWaveWriter, currentWaveBuffer, wavPlaybackQueue and isPlayingWav in the WAV
    /// code.
    /// </summary>
    readonly object wavFileLock = new object();
    WaveFileWriter currentWaveWriter = null;
    /// <summary>
    /// Seconds of audio written to the open WAV file, used to decide when it may be split.
    /// </summary>
    double currentWaveDurationSeconds = 0.0;
    /// <summary>
    /// Goes into the file name and is increased each time a file is closed, so each session gets
    /// audioResponse_{sessionId}_0.wav, _1.wav and so on.
    /// </summary>
    int currentWaveFileIndex = 0;
    /// <summary>
    /// Paths of closed WAV files waiting to be played, in the order they were written.
    /// </summary>
    readonly Queue<string> wavPlaybackQueue = new Queue<string>();
    bool isPlayingWav = false;
    /// <summary>
    /// Rolling tail of reply audio whose last 40 ms is checked for silence.
    /// </summary>
    List<byte> currentWaveBuffer = new List<byte>();
    /// <summary>
    /// Reply audio format from the API: 24000 samples per second, mono, 2 bytes per sample, which
    /// is 48000 bytes per second.
    /// </summary>
    const int WavSampleRate = 24000;
    const int WavChannels = 1;
    const int WavBytesPerSample = 2;
    /// <summary>
    /// A WAV file is split only after it holds at least this many seconds.
    /// </summary>
    const double MaxWavDurationSeconds = 2.0;
    /// <summary>
    /// Volume below which the last 40 ms counts as quiet; it is compared with
    /// AudioController.GetVolume, so its scale follows that method.
    /// </summary>
    const double SilenceThreshold = 0.8f;
    const int SilenceCheckMs = 40;
    /// <summary>
    /// Collects all reply audio after resampling when saveAudio is set; it is written to an mp3 at
    /// each assistant transcript.
    /// </summary>
    List<byte> audioBytes = new List<byte>(); // For saving all realtime output locally
    /// <summary>
    /// Bytes per output segment. A positive configured value replaces the default, and
    /// StartRealtimeAPI sets 400 for the thread path.
    /// </summary>
    int chunkSize = 1500;
    /// <summary>
    /// Milliseconds ProcessAudioLoop waits between cycles.
    /// </summary>
    int chunkSendDelay = 33;
    /// <summary>
    /// Rate that reply audio is resampled to before it is segmented; the constructor sets it to
    /// 8000.
    /// </summary>
    int streamSamplesPerSec = 16000;
    private bool saveAudio = false;
    private Thread sendThread = null;
    /// <summary>
    /// Chooses between the dedicated paced thread and the async ProcessAudioLoop for reply audio.
    /// </summary>
    private bool useSendThread = true;
    // Clock and audio frame controller
    int PTIME = 20;
    /// <summary>
    /// Frame clock of the pacer, moved forward by PTIME each cycle.
    /// </summary>
    long lastTS = Environment.TickCount;
    private bool forwardingThroughOpenAITools = false;
    private bool usingMCP = false;
    /// <summary>
    /// call_id of a transfer that was started successfully, or "-1"; OnContactPersonDidNotAnswer
    /// answers the model with it.
    /// </summary>
    private string temporaryCallIdForTheCallFunction = "-1";
    private float temperature = 0.6f;
    private float speedOfSpeech = 1f;
    /// <summary>
    /// Language hint for the input transcription; the value "all" leaves the field out.
    /// </summary>
    private string transcriptionLanguage = "de";
    /// <summary>
    /// An empty list means every tool from the MCP list is offered to the model.
    /// </summary>
    private List<string> mcpToolsToUse = new List<string>();
    private readonly object turnLock = new object();
    /// <summary>
    /// Highest turn ID handed out; BeginNewTurn, RecordActionInTurn and RecordAssistantTranscript
    /// increase it so that IDs stay unique.
    /// </summary>
    private int turnCounter = 0;
    /// <summary>
    /// Turn that the latest speech_started opened, or 0 before any speech.
    /// </summary>
    private int currentTurnId = 0; // Tracks the currently active turn for multi-turn interactions
    /// <summary>
    /// Turns by ID. RecordActionInTurn can add one at currentTurnId + 1 ahead of time without
    /// changing turnCounter.
    /// </summary>
    private readonly Dictionary<int, Turn> turns = new Dictionary<int, Turn>();
    /// <summary>
    /// One permit, so only one SendAsync runs on the socket at a time.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Takes the settings from the caller and from Config and builds the WebSocket URL; it does not
    /// connect, which StartRealtimeAPI does.
    /// </summary>
    public AIControllerRealtimeAPI(PhoneAssistantOzekiRealtimeAPI phoneAssistantOzeki, string apiKey, string prompt, bool forwardingThroughOpenAITools, bool usingMCP, float temperature, float speedOfSpeech, string transcriptionLanguage)
    {
        audioResponseFilePath = System.IO.Path.Combine(Tools.applicationDataPath, audioResponseFileName);
        this.phoneAssistantOzeki = phoneAssistantOzeki;
        this.apiKey = apiKey;
        this.prompt = prompt;
        this.forwardingThroughOpenAITools = forwardingThroughOpenAITools;
        this.usingMCP = usingMCP;
        this.temperature = temperature;
        this.speedOfSpeech = speedOfSpeech;
        this.transcriptionLanguage = transcriptionLanguage;

        // Configured values of zero or less keep the defaults of 1500 bytes and 33 ms.
        int configuredChunkSize = Config.GetChunkSize();
        if (configuredChunkSize > 0) { chunkSize = configuredChunkSize; }
        Logging.Log("Realtime audio chunkSize: " + chunkSize, LogType.System);
        int delay = Config.GetChunkSendDelay();
        if (delay > 0) { chunkSendDelay = delay; Logging.Log("Realtime audio chunkSendDelay: " + chunkSendDelay, 0, LogType.System); }
        // Reply audio is always resampled to 8 kHz, which overrides the 16000 initializer.
        streamSamplesPerSec = 8000;
        shouldSendWavFile = phoneAssistantOzeki.user.RealtimeAPIShouldSendWavFile();
        // sessionId is still 0 here, so this removes files matching audioResponse_0_*.wav.
        DeleteGeneratedWavFiles();
        var model = Config.GetRealtimeChatModel(phoneAssistantOzeki.user);
        // Turns the HTTP base into a WebSocket one: "https" becomes "wss" and "http" becomes "ws",
        // then the realtime path and the model are appended.
        modelURI = Config.GetOpenAIURL().Replace("http", "ws") + "/v1/realtime?model=" + model;
        Logging.Log("Using Realtime ChatModel: " + model, LogType.System);
    }

    /// <summary>
    /// async void, so callers cannot await it and learn nothing when the connection fails. The
    /// session ID must be set before connecting because every log line and WAV file name uses it.
    /// </summary>
    public async void StartRealtimeAPI(int sessionId)
    {
        this.sessionId = sessionId;
        await StartWebSocketAsync();

        // Both loops start without being awaited, so they run side by side; each ends when the
        // socket is no longer Open.
        ReceiveMessagesLoop(client);
        SendAudioLoop();

        // WAV mode plays files instead of streaming segments, so it uses the async loop and not
        // the paced thread.
        if (shouldSendWavFile) { useSendThread = false; }
        if (useSendThread)
        {
            if (phoneAssistantOzeki != null)
            {
                // The thread path sends smaller 400-byte segments, one per 20 ms frame.
                chunkSize = 400;
                sendThread = new Thread(ProcessAudioLoopOnThreadOzeki);
            }
            sendThread.Start();
        }
        else
        {
            // Not awaited; the loop runs until the socket leaves the Open state.
            ProcessAudioLoop();
        }
    }

    /// <summary>
    /// Acts only when the socket is Open and otherwise does nothing. Setting client to null ends
    /// SendAudioLoop and both output loops through their client?.State checks, while
    /// ReceiveMessagesLoop keeps its own reference.
    /// </summary>
    public async void StopRealtimeAPI()
    {
        if (client != null && client.State == WebSocketState.Open)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing connection", CancellationToken.None);
            client.Dispose();
            client = null;  // Mark as null when the connection is closed
            isProcessingOutputQueue = false;
            // Reset so a later session runs the intro greeting again on its first session.updated.
            sessionInitialized = false;

            Logging.Log("WebSocket Closed Successfully", sessionId, LogType.System);

            if (shouldSendWavFile)
            {
                DeleteGeneratedWavFiles();
                Logging.Log("Temporary Audio Responses Deleted", sessionId, LogType.System);
            }
        }
    }

    /// <summary>
    /// Pausing drops caller audio and reply deltas; nothing is buffered for later.
    /// </summary>
    public void PauseRealtimeAPI()
    {
        isPaused = true;
    }

    public void UnPauseRealtimeAPI()
    {
        isPaused = false;
    }

    /// <summary>
    /// Makes at most two attempts, each with a 5 s timeout and a 5 s wait between them. When both
    /// fail, it returns without throwing, and IsConnected then reports false.
    /// </summary>
    private async Task StartWebSocketAsync()
    {
        Logging.Log("InitializeWebSocketAsync", sessionId, LogType.System);
        const int maxRetries = 2; // Maximum 2 attempts total (including the initial attempt)
        int retryCount = 0;

        while (retryCount < maxRetries)
        {
            // A new ClientWebSocket is made for each attempt because an instance cannot connect
            // again after a failed ConnectAsync.
            client = new ClientWebSocket();
            client.Options.SetRequestHeader("Authorization", "Bearer " + apiKey);
            // The realtime=v1 beta header is needed by this event protocol.
            client.Options.SetRequestHeader("openai-beta", "realtime=v1");

            try
            {
                // When the timeout fires, ConnectAsync throws OperationCanceledException, which
                // the catch logs as a timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await client.ConnectAsync(new Uri(modelURI), cts.Token);
                Logging.Log("WebSocket connected! URL: " + modelURI, sessionId, LogType.System);
                break; // Exit loop once connected successfully
            }
            catch (Exception e)
            {
                // CloseAsync not needed for an open socket as it will trigger error: Invalid state 'CloseSent'.
                if (client.State != WebSocketState.Open)
                {
                    // Disposing a failed socket frees it before the next attempt replaces the
                    // field.
                    client.Dispose();
                }

                if (e is OperationCanceledException)
                {
                    Logging.Log("WebSocket connection timed out.", sessionId, LogType.System);
                }
                else
                {
                    Logging.Log("Failed to connect WebSocket: " + e.Message, sessionId, LogType.System);
                }

                // Retry logic
                retryCount++;
                // The pause comes only between attempts; the last failure returns at once.
                if (retryCount < maxRetries)
                {
                    await Task.Delay(5000); // Wait before retrying
                }
                else
                {
                    Logging.Log("Max number of retries reached. Connection attempt aborted.", sessionId, LogType.System);
                }
            }
        }
    }

    public bool IsConnected()
	{
		return client != null && client.State == WebSocketState.Open;
	}

    /// <summary>
    /// Reads frames until the socket closes. Messages larger than the 16 KB buffer arrive in
    /// several parts with EndOfMessage false and are joined in messageBuffer.
    /// </summary>
    private async Task ReceiveMessagesLoop(ClientWebSocket client)
    {
        byte[] buffer = new byte[16384];
        StringBuilder messageBuffer = new StringBuilder();  // Buffer to accumulate partial JSON message
        Decoder decoder = Encoding.UTF8.GetDecoder();  // Keeps a character split between two parts

        while (client.State == WebSocketState.Open)
        {
            try
            {
                var result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                // The decoder holds back a multi-byte UTF-8 sequence that is split across two
                // reads, so the characters come out whole on the next read.
                char[] chars = new char[decoder.GetCharCount(buffer, 0, result.Count)];
                string partialMessage = new string(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0));

                // Append the received part to the accumulated message
                messageBuffer.Append(partialMessage);

                // Check if the message is complete.
                if (result.EndOfMessage)
                {
                    // One complete JSON message; clearing the builder right away keeps it from
                    // mixing with the next message.
                    string completeMessage = messageBuffer.ToString();
                    messageBuffer.Clear();  // Clear the buffer for the next message

                    // Check if completeMessage is empty or not only a string
                    // Sometimes completeMessage includes random characters like "kl" or "789"
                    if (completeMessage.Trim().StartsWith("{"))
                    {
                        // Parse throws on malformed JSON, and the catch then resets the buffer and
                        // the decoder. Handlers are awaited here, so a slow handler delays reading
                        // the frames after it.
                        JObject json = JObject.Parse(completeMessage);
                        await HandleWebSocketMessage(json);
                    }
                }
            }
            catch (Exception e)
            {
                // Clearing the partial text and the decoder means the next frame starts a fresh
                // message. The loop carries on while the socket stays Open.
                messageBuffer.Clear();
                decoder.Reset();
                Logging.Log("ReceiveMessagesLoop exception: " + e.Message, sessionId, LogType.Error);
            }
        }
    }

    /// <summary>
    /// Called on speech_started. If RecordActionInTurn already queued actions under the next ID,
    /// that Turn is kept. Example: currentTurnId and turnCounter are 3 and an action was queued in
    /// turn 4, so this makes currentTurnId 4 and keeps turn 4 with its action.
    /// </summary>
    private void BeginNewTurn()
    {
        lock (turnLock)
        {
            currentTurnId = ++turnCounter;
            if (!turns.ContainsKey(currentTurnId))  // keeps a turn with actions queued for it
            {
                turns[currentTurnId] = new Turn { Id = currentTurnId };
            }
        }
    }

    /// <summary>
    /// Record an action within the current turn or the next turn.
    /// Action is usually send at the time the action is triggered.
    /// But the ChatAI answers with audio first before responding with a call history / display action log entry.
    /// </summary>
    public void RecordActionInTurn(string actionText, Action actionType = Action.TransferCall)
    {
        if (string.IsNullOrWhiteSpace(actionText)) return;

        lock (turnLock)
        {
            Turn t = null;

            // While the model is still answering, the user transcript for the open turn may not
            // have arrived yet; the action then goes to the next turn so it is logged with the
            // speech that follows.
            if (currentTurnId > 0 && turns.ContainsKey(currentTurnId))
            {
                t = turns[currentTurnId];

                // Current turn has no user transcript yet, so queue the action in the next turn
                if (string.IsNullOrWhiteSpace(t.User))
                {
                    int nextTurnId = currentTurnId + 1;
                    if (!turns.ContainsKey(nextTurnId))
                    {
                        turns[nextTurnId] = new Turn { Id = nextTurnId };
                    }
                    t = turns[nextTurnId];
                    Logging.Log($"Action queued for next turn (ID: {nextTurnId}) - waiting for user transcript", sessionId, LogType.System);
                }
            }
            else
            {
                // With no open turn, the newest turn that has not been flushed takes the action.
                foreach (var kv in turns.OrderByDescending(x => x.Key))
                {
                    if (!kv.Value.Flushed)
                    {
                        t = kv.Value;
                        break;
                    }
                }
            }

            // When every turn is already flushed or none exists, the action gets a new turn of its
            // own.
            if (t == null)
            {
                int newId = ++turnCounter;
                t = new Turn { Id = newId };
                turns[newId] = t;
            }

            t.Actions.Add(new ActionLog(actionText, actionType));
            Logging.Log($"Action recorded in turn {t.Id}: {actionText}", sessionId, LogType.System);
        }
    }

    /// <summary>
    /// The lock is re-entrant, so the call to BeginNewTurn inside it does not block.
    /// </summary>
    private void RecordUserTranscript(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        lock (turnLock)
        {
            // A transcript that arrives before any speech_started opens a turn first.
            if (currentTurnId == 0)
            {
                BeginNewTurn();
            }

            var t = turns[currentTurnId];
            // A second transcript for the same turn replaces the first.
            t.User = text;

            // Check if there's a next turn with pre-queued actions that should be moved to this turn
            int nextTurnId = currentTurnId + 1;
            // Moves actions that RecordActionInTurn queued ahead of time. Example: turn 5 is open,
            // an action sits in turn 6, and the transcript arrives; the action moves to 5 and turn
            // 6 is removed, so the next BeginNewTurn makes a fresh turn 6.
            if (turns.ContainsKey(nextTurnId))
            {
                var nextTurn = turns[nextTurnId];
                if (string.IsNullOrWhiteSpace(nextTurn.User) && string.IsNullOrWhiteSpace(nextTurn.Assistant) && nextTurn.Actions.Count > 0)
                {
                    // Move actions from next turn to current turn
                    t.Actions.AddRange(nextTurn.Actions);
                    // Remove the next turn since it's now merged
                    turns.Remove(nextTurnId);
                    Logging.Log($"Moved {nextTurn.Actions.Count} pre-queued actions to current turn {currentTurnId}", sessionId, LogType.System);
                }
            }

            // Flushes only when the assistant text is already there; otherwise the flush waits for
            // RecordAssistantTranscript.
            TryFlushTurn(t);
        }
    }

    /// <summary>
    /// Gives the text to the first turn, in the dictionary's enumeration order, that is not flushed
    /// and has no assistant text yet.
    /// </summary>
    public void RecordAssistantTranscript(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        lock (turnLock)
        {
            Turn target = null;
            foreach (var kv in turns)
            {
                var t = kv.Value;
                if (!t.Flushed && string.IsNullOrWhiteSpace(t.Assistant))
                {
                    target = t;
                    break;
                }
            }

            // With no waiting turn, the text is logged at once in a turn of its own, without user
            // text.
            if (target == null)
            {
                int newId = ++turnCounter;
                var t = new Turn { Id = newId, Assistant = text };
                turns[newId] = t;
                FlushTurn(t);
                return;
            }

            target.Assistant = text;
            // Flushes only when the user text is also present.
            TryFlushTurn(target);
        }
    }

    private void TryFlushTurn(Turn t)
    {
        if (t.Flushed) return;
        if (!string.IsNullOrWhiteSpace(t.User) && !string.IsNullOrWhiteSpace(t.Assistant))
        {
            FlushTurn(t);
        }
    }

    /// <summary>
    /// Writes the user text, then the actions, then the assistant text. Flushed is set first, so
    /// any later call for this turn does nothing.
    /// </summary>
    private void FlushTurn(Turn t)
    {
        if (t.Flushed) return;
        t.Flushed = true;

        if (!string.IsNullOrWhiteSpace(t.User))
        {
            if (phoneAssistantOzeki != null)
            {
                phoneAssistantOzeki.AddCallLog(t.User, Action.UserRecognizedText);
            }
            Logging.Log("User: " + t.User, sessionId, LogType.STT);
        }

        foreach (var action in t.Actions)
        {
            if (phoneAssistantOzeki != null)
            {
                phoneAssistantOzeki.AddCallLog(action.Text, action.ActionType);
            }
            Logging.Log("Action: " + action.Text, sessionId, LogType.System);
        }

        if (!string.IsNullOrWhiteSpace(t.Assistant))
        {
            if (phoneAssistantOzeki != null)
            {
                phoneAssistantOzeki.AddCallLog(t.Assistant, Action.BotResponseText);
            }
            Logging.Log("Assistant: " + t.Assistant, sessionId, LogType.STT);
        }
    }

    /// <summary>
    /// Writes only the user text and the actions of the open turn and marks it flushed.
    /// RecordAssistantTranscript skips flushed turns, so the assistant reply for it is logged
    /// through another turn.
    /// </summary>
    public void FlushCurrentTurnWithActions()
    {
        lock (turnLock)
        {
            if (currentTurnId > 0 && turns.ContainsKey(currentTurnId))
            {
                var t = turns[currentTurnId];
                if (!t.Flushed)
                {
                    t.Flushed = true;
                    // Write user first
                    if (!string.IsNullOrWhiteSpace(t.User))
                    {
                        if (phoneAssistantOzeki != null)
                        {
                            phoneAssistantOzeki.AddCallLog(t.User, Action.UserRecognizedText);
                        }
                        Logging.Log("User: " + t.User, sessionId, LogType.STT);
                    }
                    foreach (var action in t.Actions)
                    {
                        if (phoneAssistantOzeki != null)
                        {
                            phoneAssistantOzeki.AddCallLog(action.Text, action.ActionType);
                        }
                        Logging.Log("Action: " + action.Text, sessionId, LogType.System);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One exchange: the user transcript, the assistant transcript, and the actions to log between
    /// them.
    /// </summary>
    private class Turn
    {
        public int Id;
        public string User;
        public string Assistant;
        public List<ActionLog> Actions = new List<ActionLog>();
        /// <summary>
        /// Once true, the turn is never logged again and no longer takes new text.
        /// </summary>
        public bool Flushed = false;
    }

    /// <summary>
    /// Text and type of one call log entry recorded through RecordActionInTurn.
    /// </summary>
    private class ActionLog
    {
        public string Text;
        public Action ActionType;
        public ActionLog(string text, Action actionType)
        {
            Text = text;
            ActionType = actionType;
        }
    }

    /// <summary>
    /// Acts on one server event by its "type"; types not listed here are ignored.
    /// </summary>
    private async Task HandleWebSocketMessage(JObject json)
    {
        string type = json["type"]?.ToString();

        switch (type)
        {
            case "error":
                string code = json["error"]?["code"]?.ToString();
                string message = json["error"]?["message"]?.ToString();
                Logging.Log("Error code: " + code + ", message: " + message, sessionId, LogType.Error);
                break;
            case "session.created":
                // The session is configured only after the server reports it was created.
                Logging.Log("SendSessionUpdate", sessionId, LogType.System);
                await SendSessionUpdate();
                break;
            case "session.updated":
                Logging.Log("SocketMessage [session.updated]", sessionId, LogType.System);
                if (sessionInitialized) { break; }

                // Hack: Sending a session.update triggers a response from the agent (like a repeated
                // welcome greeting). Only initialize once to prevent multiple session.update calls
                // being sent to the API during coversation.
                sessionInitialized = true;

                string assistantIntro = "";
                if (phoneAssistantOzeki != null)
                {
                    assistantIntro = phoneAssistantOzeki.user.getConfigValue("Assistant-Intro");
                }
                if (string.IsNullOrWhiteSpace(assistantIntro)) break;
                // Only adds the intro as an assistant item in the conversation and the call log;
                // no response.create is sent here.
                await AppendAssistantMessage(assistantIntro);
                
                break;
            case "input_audio_buffer.speech_started":
                // The caller started talking, so a new turn opens for the transcript that follows.
                Logging.Log("SocketMessage [input_audio_buffer.speech_started]", sessionId, LogType.System);
                // Optionally interrupt the response audio
                if (shouldInterruptResponse)
                {
                    // Drops reply audio not yet sent, so the caller stops hearing the assistant
                    // once they speak. Audio already handed to the streamer is not recalled.
                    outputAudioQueue.Clear();
                    outputAudioQueueThread.Clear();
                }
                BeginNewTurn();
                break;
            case "conversation.item.input_audio_transcription.completed":
                string transcript = json["transcript"]?.ToString();
                if (!string.IsNullOrWhiteSpace(transcript))
                {
                    // Line breaks are removed so each transcript is a single log line.
                    transcript = transcript.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
                }
                RecordUserTranscript(transcript);
                break;
            case "conversation.item.input_audio_transcription.failed":
                string transFailedCode = json["error"]?["code"]?.ToString();
                string transFailedMessage = json["error"]?["message"]?.ToString();
                Logging.Log("Transcription failed, code: " + transFailedCode + ", message: " + transFailedMessage, sessionId, LogType.Error);
                break;
            case "response.audio.delta":
                if (shouldSendWavFile)
                {
                    // WAV mode writes the delta to a file; the other path resamples it and queues
                    // segments.
                    ProcessAudioDelta(json);
                }
                else
                {
                    AddAudioDelta(json);
                }
                break;
            case "response.audio.done":
                if (!shouldSendWavFile)
                {
                    break;
                }
                // Finalize the last chunk
                FinalizeCurrentWavFile();
                break;
            case "response.function_call_arguments.done":
                Logging.Log("SocketMessage [response.function_call_arguments.done]", sessionId, LogType.System);
                if (forwardingThroughOpenAITools || usingMCP)
                {
                    // Fire-and-forget, so the receive loop keeps reading while a transfer, an
                    // email or an MCP call is running.
                    _ = HandleFunctionCall(json);
                }
                break;
            case "response.audio_transcript.done":
                string assistantTranscript = json["transcript"]?.ToString();
                if (!string.IsNullOrWhiteSpace(assistantTranscript))
                {
                    assistantTranscript = assistantTranscript.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
                }
                // The assistant text is matched to a turn and may finish it in the call log.
                RecordAssistantTranscript(assistantTranscript);

				if (!forwardingThroughOpenAITools)
				{
					if (phoneAssistantOzeki != null)
					{
						// Runs only when tools are not used for forwarding; the phone assistant
						// then receives the raw event.
						phoneAssistantOzeki.ValidateMessage(json);
					}
				}
				
				if (saveAudio)
                {
                    // Writes all audio collected so far, named after the current Unix time in
                    // milliseconds.
                    string filePath = System.IO.Path.Combine(Tools.applicationDataPath, "assistantAudio_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() + ".mp3");
                    Tools.SaveAudioAsMp3(this.audioBytes, filePath);
                }
                break;

            case "response.content_part.done":
                break;
            case "response.done":
                break;
        }
    }

    /// <summary>
    /// Sets the prompt, the voice and the audio format. The server detects turns with a 0.7
    /// threshold and 800 ms of silence and may cut off its own reply. pcm16 is used in both
    /// directions.
    /// </summary>
    private async Task SendSessionUpdate()
    {
        var sessionUpdateRequest = new JObject
        {
            { "type", "session.update" },
            { "session", new JObject
                {
                    { "instructions", prompt },
                    { "turn_detection", new JObject { { "type", "server_vad" }, { "interrupt_response", true }, { "silence_duration_ms", 800 }, { "threshold", 0.7f } } },
                    { "voice", Config.GetVoice() },
                    { "temperature", temperature },
                    { "speed", speedOfSpeech },
                    { "max_response_output_tokens", 4096 },
                    { "modalities", new JArray("text", "audio") },
                    { "input_audio_format", "pcm16" },
                    { "output_audio_format", "pcm16" },
                    { "input_audio_transcription", GetInputAudioTranscriptionObject() }
                }
            }
        };

        // Tools, MCP ones included, are added only when forwardingThroughOpenAITools is set.
        if (forwardingThroughOpenAITools)
        {
           
            var sessionObj = (JObject)sessionUpdateRequest["session"];
            sessionObj["tool_choice"] = "auto";
            var tools = new JArray();
            // Tools "call", "send_email" and "get_number_of_person_you_are_speaking_with" are
            // matched by name in HandleFunctionCall.
            tools.Add(new JObject
            {
                { "type", "function" },
                { "name", "call" },
                { "description", "Call a specific phone number." },
                { "parameters", new JObject {
                    { "type", "object" },
                    { "properties", new JObject {
                        { "number", new JObject {
                            { "type", "string" },
                            { "description", @"The phone number to call (can be an internal company number or an external number)" } } }
                    } },
                    { "required", new JArray("number") } }
                }
            });

            tools.Add(new JObject
            {
                { "type", "function" },
                { "name", "send_email" },
                { "description", "Send the specified message to a specific email address." },
                { "parameters", new JObject
                    {
                        { "type", "object" },
                        { "properties", new JObject
                            {
                                { "email", new JObject { { "type", "string" }, { "description", "The email address of the recipient." } } },
                                { "message", new JObject { { "type", "string" }, { "description", "The message to send in the email." } } },
                                { "subject", new JObject { { "type", "string" }, { "description", "The subject of the email. (optional)" } } }
                            }
                        },
                        { "required", new JArray("email", "message") }
                    }
                }
            });

            tools.Add(new JObject
            {
                { "type", "function" },
                { "name", "get_number_of_person_you_are_speaking_with" },
                { "description", "Retrieve the number of the person you're currently speaking with (You can call this function only if you need to compare or put this number somewhere)" }
            });

            // Each MCP tool becomes a function entry, and its "inputSchema" is sent as
            // "parameters".
            if (usingMCP)
            {
                string json = "";
                if (phoneAssistantOzeki != null)
                {
                    json = phoneAssistantOzeki.GetToolsFromMCP();
                }
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        var mcpToolsArray = JArray.Parse(json);
                        bool useAll = (mcpToolsToUse == null || mcpToolsToUse.Count == 0);
                        foreach (var mTool in mcpToolsArray)
                        {
                            string toolName = mTool["name"]?.ToString();
                            // A named tool is included only when it appears in mcpToolsToUse,
                            // unless that list is empty.
                            if (useAll || (!string.IsNullOrEmpty(toolName) && mcpToolsToUse.Contains(toolName)))
                            {
                                var toolObj = new JObject
                                {
                                    { "type", "function" },
                                    { "name", mTool["name"] },
                                    { "description", mTool["description"] },
                                    { "parameters", mTool["inputSchema"] }
                                };
                                tools.Add(toolObj);
                            }
                        }
                        // If you need more fields from the MCP response, check the UI provided
                        // by the MCP Inspector (http://127.0.0.1:6274/). The returned JSON
                        // includes "mcpServers": "description", "parameters", and more.
                    }
                    catch (Exception ex)
                    {
                        // When the MCP list cannot be parsed, only the three built-in tools are
                        // sent.
                        Logging.Log("Failed to parse MCP tools JSON: " + ex.Message, sessionId, LogType.Error);
                    }
                }
            }

            // Send the list of available tools
            sessionObj["tools"] = tools;
        }

        // The send has a 5 s timeout; a failure is only logged and the session keeps its defaults.
        try
        {
            var messageText = sessionUpdateRequest.ToString();
            var message = Encoding.UTF8.GetBytes(messageText);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await SendMessageAsync(message, cts.Token);
            Logging.Log("Sent session update: " + messageText, sessionId, LogType.System);
        } catch (Exception e)
        {
            Logging.Log("SendSessionUpdate exception: " + e.Message, sessionId, LogType.Error);
        }
    }

    /// <summary>
    /// Runs the tool that the model named. Each branch answers with SendFunctionCallResult, except
    /// a transfer that started, which stores the call_id and stays paused until
    /// OnContactPersonDidNotAnswer. Missing arguments run no branch and send no answer.
    /// </summary>
    private async Task HandleFunctionCall(JObject json)
    {
        try
        {
            Logging.Log("Function JSON: " + json, LogType.System);
            string name = json["name"]?.ToString();
            string callId = json["call_id"]?.ToString();
            string argumentsStr = json["arguments"]?.ToString();
            if (!string.IsNullOrEmpty(argumentsStr))
            {
                var argumentsJson = JObject.Parse(argumentsStr);
                if (name == "send_email")
                {
                    string emailAddress = argumentsJson["email"]?.ToString();
                    string message = argumentsJson["message"]?.ToString();
                    string subject = argumentsJson["subject"]?.ToString();
                    if (!string.IsNullOrEmpty(emailAddress) && !string.IsNullOrEmpty(message))
                    {
                        // Recorded before sending, so the call log shows it within the turn it
                        // belongs to.
                        RecordActionInTurn("Sending email with text '" + message + "' to '" + emailAddress + "'", Action.TransferCall);
                        // While the email is sent, caller audio and reply deltas are dropped.
                        PauseRealtimeAPI();
                        if (string.IsNullOrEmpty(subject)) subject = "";
                        bool emailSent = false;
                        
                        if (phoneAssistantOzeki != null)
                        {
                            emailSent = await phoneAssistantOzeki.SendMessageToEmailThroughTools(message, emailAddress, subject);
                        }
                        if (emailSent)
                        {
                            await SendFunctionCallResult("The email was sent successfully", callId);
                        }
                        else
                        {
                            await SendFunctionCallResult("The message could not be delivered", callId);
                        }
                        UnPauseRealtimeAPI();
                        return;
                    }
                }
                else if (name == "call")
                {
                    string number = argumentsJson["number"]?.ToString();
                    if (!string.IsNullOrEmpty(number))
                    {
                        RecordActionInTurn("TransferCall to " + number, Action.TransferCall);
                        PauseRealtimeAPI();
                        bool callSuccessful = false;

                        if (phoneAssistantOzeki != null)
                        {
                            callSuccessful = await phoneAssistantOzeki.TransferCallThroughTools(number);
                        }
                        
                        // A failed transfer is answered at once and the conversation resumes.
                        if (!callSuccessful)
                        {
                            await SendFunctionCallResult("The contact person is not available", callId);
                            UnPauseRealtimeAPI();
                        }
                        else
                        {
                            // A transfer that started keeps the session paused; the call_id is
                            // kept for a later "not available" answer.
                            temporaryCallIdForTheCallFunction = callId;
                        }
                        return;
                    }
                }
                else if (name == "get_number_of_person_you_are_speaking_with")
                {
                    string caller = "";
                    if (phoneAssistantOzeki != null)
                    {
                        caller = phoneAssistantOzeki.caller;
                    }
                    // An empty caller, which is also the value when there is no phone assistant,
                    // gives the model a failure text.
                    if (caller != "")
                    {
                        await SendFunctionCallResult("Number is: " + caller, callId);
                        return;
                    }
                    else
                    {
                        await SendFunctionCallResult("Could not get number of the caller", callId);
                        return;
                    }
                }
                else if (usingMCP && IsMcpTool(name))
                {
                    PauseRealtimeAPI();
                    string mcpResponse = "";
                    if (phoneAssistantOzeki != null)
                    {
                        // The request text is the tool name followed by its arguments as compact
                        // JSON.
                        mcpResponse = await phoneAssistantOzeki.AskMCPWithShortAudio(BuildMcpMethodWithParameters(name, argumentsJson));
                    }
                    Logging.Log("MCP Tool Call Output for " + name + ": " + mcpResponse, sessionId, LogType.System);
                    await SendFunctionCallResult(mcpResponse, callId);
                    UnPauseRealtimeAPI();
                    return;
                }
                else
                {
                    // An unknown name gets no function result.
                    Logging.Log("Unknown function call received: " + name, sessionId, LogType.System);
                }
            }
        }
        catch (Exception ex)
        {
            Logging.Log("Error parsing function call arguments: " + ex.Message, sessionId, LogType.System);
        }
    }

    /// <summary>
    /// Answers the pending transfer's call_id as unavailable so the model keeps talking, then
    /// resets the ID and lifts the pause.
    /// </summary>
    public async Task OnContactPersonDidNotAnswer()
    {
        Logging.Log("OnContactPersonDidNotAnswer called, id: " + temporaryCallIdForTheCallFunction, LogType.System);
        await SendFunctionCallResult("The contact person is not available", temporaryCallIdForTheCallFunction);
        temporaryCallIdForTheCallFunction = "-1";
        UnPauseRealtimeAPI();
    }

    public bool GetForwardingThroughOpenAITools()
    {
        return forwardingThroughOpenAITools;
    }
	
	/// <summary>
	/// Returns true only when the name appears in the current MCP tool list; an empty list or a
	/// parse error gives false.
	/// </summary>
	private bool IsMcpTool(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        string mcpJson = "";
        if (phoneAssistantOzeki != null)
        {
            mcpJson = phoneAssistantOzeki.GetToolsFromMCP();
        }
        if (string.IsNullOrWhiteSpace(mcpJson)) return false;
        try
        {
            var mcpToolsArray = JArray.Parse(mcpJson);
            foreach (var mTool in mcpToolsArray)
            {
                if (mTool["name"]?.ToString() == name) return true;
            }
        }
        catch { /* ignore parse errors, we'll treat as non-MCP */ }
        return false;
    }
	
	/// <summary>
	/// Adds the text as an assistant message item without asking for a response, and logs it
	/// directly in the call log, outside the turn logic.
	/// </summary>
	private async Task AppendAssistantMessage(string text)
    {
        var request = new JObject
        {
            { "type", "conversation.item.create" },
            {
                "item", new JObject
                {
                    { "type", "message" },
                    { "role", "assistant" },
                    {
                        "content", new JArray
                        {
                            new JObject
                            {
                                { "type", "text" },
                                { "text", text }
                            }
                        }
                    }
                }
            }
        };

        await SendMessageAsync(Encoding.UTF8.GetBytes(request.ToString()), CancellationToken.None);
        Logging.Log("Sent assistant message: " + text, sessionId, LogType.System);
        if (phoneAssistantOzeki != null)
        {
            phoneAssistantOzeki.AddCallLog(text, Action.BotResponseText);
        }
    }

    /// <summary>
    /// Sends the tool output for callId and then response.create so the model answers with it. An
    /// error in either send is only logged.
    /// </summary>
    private async Task SendFunctionCallResult(string result, string callId)
    {
        var request = new JObject
        {
            { "type", "conversation.item.create" },
            { "item", new JObject {
                    { "type", "function_call_output" },
                    { "output", result },
                    { "call_id", callId }
                }
            }
        };
        try
        {
            await SendMessageAsync(Encoding.UTF8.GetBytes(request.ToString()), CancellationToken.None);
            Logging.Log("Sent function call result: " + result, sessionId, LogType.System);

            request = new JObject
            {
                { "type", "response.create" }
            };
            await SendMessageAsync(Encoding.UTF8.GetBytes(request.ToString()), CancellationToken.None);
        }
        catch (Exception e)
        {
            Logging.Log("SendFunctionCallResult exception: " + e.Message, sessionId, LogType.Error);
        }
    }

    /// <summary>Sends one text message: the socket takes one send at a time, and the audio loop sends too.</summary>
    private async Task SendMessageAsync(byte[] message, CancellationToken token)
    {
        // The token also cancels the wait for the lock, not only the send.
        await sendLock.WaitAsync(token);
        try
        {
            await client.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, token);
        }
        finally
        {
            sendLock.Release();
        }
    }

    private string BuildMcpMethodWithParameters(string methodName, JObject parameters)
    {
        // Example: name "lookup" with arguments {"id":5} gives lookup{"id":5}.
        return methodName + parameters.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// Has no await inside. Audio is dropped while paused or disconnected, and also when there is
    /// no phone assistant.
    /// </summary>
    public async void AddAudioBytesToInputQueue(byte[] audioBytes)
    {
        if (isPaused || !IsConnected())
        {
            return;
        }

        if (phoneAssistantOzeki != null)
        {
            // PhoneAssistant Ozeki: Local microphone uses 48kHz mono
            byte[] resampledBytes = Tools.Resample48000to24000(audioBytes);
            inputAudioQueue.Enqueue(resampledBytes);
        }
    }

    /// <summary>
    /// Sends each queued piece as its own append message and checks the queue again every 20 ms
    /// when it is empty. Ends when client is null or not Open.
    /// </summary>
    private async Task SendAudioLoop()
    {
        while (client?.State == WebSocketState.Open)
        {
            if (inputAudioQueue.TryDequeue(out var audioData))
            {
                var base64 = Convert.ToBase64String(audioData);
                JObject data = new JObject { { "type", "input_audio_buffer.append" }, { "audio", base64 } };
                var item = Encoding.UTF8.GetBytes(data.ToString());
                await SendMessageAsync(item, CancellationToken.None);
            }
            else
            {
                await Task.Delay(20);
            }
        }
    }

    /// <summary>
    /// WAV mode: writes reply audio into the current file and closes the file at a quiet point once
    /// it holds at least 2 s, so playback can start before the reply ends.
    /// </summary>
    private void ProcessAudioDelta(JObject json)
    {
        var base64 = json["delta"]?.ToString();
        if (string.IsNullOrEmpty(base64)) return;

        byte[] audioData = Convert.FromBase64String(base64);
        lock (wavFileLock)
        {
            // Start new file if needed
            if (currentWaveWriter == null)
            {
                // The name follows the pattern that DeleteGeneratedWavFiles removes.
                string filePath = Path.Combine(Tools.applicationDataPath, $"audioResponse_{sessionId}_{currentWaveFileIndex}.wav");
                WaveFormat fmt = new WaveFormat(WavSampleRate, 16, WavChannels);
                currentWaveWriter = new WaveFileWriter(filePath, fmt);
                currentWaveDurationSeconds = 0.0;
                currentWaveBuffer.Clear();
            }
            
            // Write audio data
            currentWaveWriter.Write(audioData, 0, audioData.Length);
            // Keep track of the reply-audio length
            currentWaveDurationSeconds += audioData.Length / (48000.0 /*24kHz, 2 bytes per sample*/);
            
            // Store the last 40ms for silence checking
            currentWaveBuffer.AddRange(audioData);
            // 40 ms × 48 bytes per ms = 1920 bytes.
            int bytesFor40ms = (int)(SilenceCheckMs * 48.0); // 2 bytes/sample, 24000 samples/sec = 48 bytes per ms
            if (currentWaveBuffer.Count > bytesFor40ms)
            {
                // Only keep last 40ms
                var buffer = currentWaveBuffer.Skip(currentWaveBuffer.Count - bytesFor40ms).Take(bytesFor40ms).ToArray();
                float[] samples = new float[buffer.Length / WavBytesPerSample];
                for (int i = 0; i < samples.Length; i++)
                {
                    // Each 16-bit sample is divided by 32768, which scales it to roughly -1 to 1.
                    samples[i] = BitConverter.ToInt16(buffer, i * WavBytesPerSample) / 32768f;
                }

                // Calculate volume of the 40ms audio piece
                var controller = new AudioController();
                double currentVolume = controller.GetVolume(samples, buffer);

                // Start a new file when the bot stops talking
                if (currentWaveDurationSeconds >= MaxWavDurationSeconds && currentVolume < SilenceThreshold)
                {
                    // Only start new chunk if last 40ms is quiet, and reset for next chunk
                    var filePath = currentWaveWriter.Filename;
                    currentWaveWriter.Dispose();
                    currentWaveWriter = null;
                    currentWaveFileIndex++;
                    wavPlaybackQueue.Enqueue(filePath);
                    // Called while wavFileLock is held; the lock is re-entrant, so the nested
                    // locks in TryPlayNextWav pass on this thread.
                    TryPlayNextWav();
                    currentWaveBuffer.Clear();
                }
            }
        }
    }

    /// <summary>
    /// isPlayingWav lets only one file play at a time. isPaused stays true for the whole queue,
    /// which drops caller audio during playback.
    /// </summary>
    private async void TryPlayNextWav()
    {
        lock (wavFileLock)
        {
            if (isPlayingWav || wavPlaybackQueue.Count == 0)
                return;
            isPlayingWav = true;
            // pause other audio while playing this WAV
            isPaused = true;
        }

        string wavFile;
        lock (wavFileLock)
        {
            wavFile = wavPlaybackQueue.Dequeue();
        }

        // Create temp WAV with 16kHz to avoid crashes with players
        string resampledFilePath = Path.Combine(Tools.applicationDataPath, Path.GetFileNameWithoutExtension(wavFile) + "_16k.wav");

        try
        {
            // Use AudioController to resample to 16kHz (PCM 16-bit mono)
            var controller = new AudioController();
            controller.ConvertWavFileSampleRate(wavFile, resampledFilePath, 16000);

            // Ensure resampled file exists and isn't empty before attempting to play
            if (!File.Exists(resampledFilePath) || new FileInfo(resampledFilePath).Length == 0)
            {
                Logging.Log("Resampled file missing or empty: " + resampledFilePath, sessionId, LogType.Error);
            }
            else
            {
                if (phoneAssistantOzeki != null)
                {
					// Waits for playback to end before deleting the 16 kHz copy; the 24 kHz file
					// stays until DeleteGeneratedWavFiles.
					await phoneAssistantOzeki.PlayAudio(resampledFilePath, true);
					Tools.DeleteFile(resampledFilePath);
				}
            }
        }
        catch (Exception ex)
        {
            Logging.Log("Audio playback error: " + ex.Message, sessionId, LogType.Error);
        }

        
        lock (wavFileLock)
        {
            isPlayingWav = false;
            // The next file starts on a pool thread, so the chain of playbacks does not nest
            // inside this call.
            if (wavPlaybackQueue.Count > 0)
            {
                // keep paused while other queued WAVs play
                _ = Task.Run(() =>
                {
                    TryPlayNextWav();
                });
            }
            else
            {
                // no more queued WAVs — we can resume other audio
                isPaused = false;
            }
        }
    }

    /// <summary>
    /// Reports true in WAV mode while files are queued or one is playing; otherwise always false.
    /// </summary>
    public bool IsPlayingWavAudio()
    {
        if (shouldSendWavFile == true)
        {
            if (wavPlaybackQueue.Count > 0) { return true; }
            if (isPlayingWav == true) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Closes the open file, if any, queues it and starts playback when nothing is playing.
    /// </summary>
    private void FinalizeCurrentWavFile()
    {
        lock (wavFileLock)
        {
            if (currentWaveWriter != null)
            {
                var filePath = currentWaveWriter.Filename;
                currentWaveWriter.Dispose();
                currentWaveWriter = null;
                currentWaveFileIndex++;
                wavPlaybackQueue.Enqueue(filePath);
                TryPlayNextWav();
            }
        }
    }

    /// <summary>
    /// Removes this session's WAV files and their 16 kHz copies. A file that cannot be deleted is
    /// logged and the others are still tried.
    /// </summary>
    private void DeleteGeneratedWavFiles()
    {
        try
        {
            string directory = Tools.applicationDataPath;
            // Our session-specific pattern
            string searchPattern = $"audioResponse_{sessionId}_*.wav";
            string[] files = Directory.GetFiles(directory, searchPattern);
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logging.Log("Failed to delete file: " + file + " - " + ex.Message, sessionId, LogType.Error);
                }
            }

            // Also remove any 16k-resampled temporaries left over from previous runs or crashes
            string[] resampledFiles = Directory.GetFiles(directory, $"audioResponse_{sessionId}_*_16k.wav");
            foreach (var file in resampledFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logging.Log("Failed to delete file: " + file + " - " + ex.Message, sessionId, LogType.Error);
                }
            }
        }
        catch (Exception ex)
        {
            Logging.Log("Error deleting generated wav files: " + ex.Message, sessionId, LogType.Error);
        }
    }


    /// <summary>
    /// Drops the delta while paused, resamples it from 24 kHz to streamSamplesPerSec and cuts it
    /// into chunkSize pieces; the last piece may be shorter.
    /// </summary>
    public void AddAudioDelta(JObject json)
    {
		if (isPaused) return;

		var base64 = json["delta"]?.ToString();
        if (!string.IsNullOrEmpty(base64))
        {
            byte[] audioOutputBytes = Convert.FromBase64String(base64);

            // Changes sample rate from default 24000Hz to [streamSamplesPerSec]
			audioOutputBytes = Tools.ChangeSampleRate(audioOutputBytes, WavSampleRate, streamSamplesPerSec);
			
			if (saveAudio == true)
			{
				// Keep track of output mp3 for testing
				audioBytes.AddRange(audioOutputBytes);
			}

			// Send the audio data further
			int totalSize = audioOutputBytes.Length;
			int offset = 0;
			
			while (offset < totalSize)
            {
                int remaining = totalSize - offset;
                int segmentSize = (remaining < chunkSize) ? remaining : chunkSize;
				
                byte[] segment = new byte[segmentSize];
                Array.Copy(audioOutputBytes, offset, segment, 0, segmentSize);
				
				if (useSendThread) { outputAudioQueueThread.Enqueue(segment); }
				else { outputAudioQueue.Enqueue(segment); }
				
                // Example: 3000 bytes with chunkSize 400 gives seven 400-byte segments and one of
                // 200; offset then reaches 3200 and the loop ends.
                offset += chunkSize;
            }
        }
    }

    /// <summary>
    /// Non-thread path. Each cycle removes at most one segment from outputAudioQueue and updates
    /// isReceivingAudio, then waits.
    /// </summary>
    private async Task ProcessAudioLoop()
	{
		// Ensure only one call is running.
		if (isProcessingOutputQueue)
		{
			return;
		}

		isProcessingOutputQueue = true;
		Logging.Log("Starting audio queue processing", sessionId, LogType.System);

		while (client?.State == WebSocketState.Open)
        {
            int byteCount = 0;
			
			// Flags the start of a reply the first time a segment is waiting.
			if (outputAudioQueue.Count >= MaxOutputQueueSize)
            {
				if (isReceivingAudio == false)
				{
					isReceivingAudio = true;
					
					Logging.Log("Receiving audio chunkSize: " + chunkSize + ", chunkSendDelay: " + chunkSendDelay, sessionId, LogType.System);
				}
				
				var bytesList = new List<byte>();
				while ((bytesList.Count < MaxOutputQueueSize) && outputAudioQueue.Count >0)
                {
					byte[] seg = outputAudioQueue.Dequeue();
					bytesList.AddRange(seg);
                }
				byteCount = bytesList.Count;
			}
			else
			{
				// An empty queue means the reply has ended.
				if (isReceivingAudio == true)
				{
					// Means we switched from [Assistant Responses] to [User Responses]
					isReceivingAudio = false;
				}
			}
			
			// Adjust callback based on the samplerate used
			float delay = 0;
			// chunkSendDelay starts at 33 and the constructor replaces it only with a positive
			// value.
			if (chunkSendDelay > 0)
			{
				delay = chunkSendDelay;
			}
			else
			{
				// 48kHz is better for quality, and sdk error -70008 occurs less likely
				// so just modify delay based on upsampling chunk size instead of changing output samplerate
				delay = 1000f / ((48000f / byteCount));
			}

			await Task.Delay((int)delay);
		}
	}



	/// <summary>
	/// Runs on its own thread with a 20 ms frame clock and hands at most one segment per frame to
	/// the audio streamer until the socket leaves the Open state.
	/// </summary>
	private void ProcessAudioLoopOnThreadOzeki()
	{
		// Ensure only one call is running.
		if (isProcessingOutputQueue)
		{
			return;
		}

		isProcessingOutputQueue = true;
		Logging.Log("Starting audio queue processing", sessionId, LogType.System);

		while (client?.State == WebSocketState.Open)
		{
			if (outputAudioQueueThread.Count >= MaxOutputQueueSize)
			{
				if (isReceivingAudio == false)
				{
					isReceivingAudio = true;
					
					// Restarts the frame clock from now when a reply begins.
					lastTS = Environment.TickCount; // Start clock from "now"
				}
				SendAudioDataOzeki();
			}
			else
			{
				if (isReceivingAudio == true)
				{
					StopReceivingAudio();
				}
			}
			// Called on every pass, busy or idle, so the loop keeps a steady frame rate.
			WaitForNextCycle();
		}
	}
	
	/// <summary>
	/// Takes one queued segment and passes it on at the rate it was resampled to, with no further
	/// conversion.
	/// </summary>
	private void SendAudioDataOzeki()
	{
		var bytesList = new List<byte>();
		byte[] seg;
		while ((bytesList.Count < MaxOutputQueueSize) && outputAudioQueueThread.TryDequeue(out seg))
		{
			bytesList.AddRange(seg);
		}
		var bytes = bytesList.ToArray();

		// Direct version (Ozeki has special 24kHz codec it seems):
		phoneAssistantOzeki.audioStreamer.SendAudio(bytes);
	}

    private void StopReceivingAudio()
    {
        isReceivingAudio = false;
    }
    /// <summary>
    /// Sleeps in 1 ms steps until PTIME has passed since lastTS, then moves lastTS forward by
    /// exactly PTIME instead of to now. Example: lastTS 1000 and the loop exits at 1021; lastTS
    /// becomes 1020, so the next wait ends at 1040 and the average stays 20 ms.
    /// </summary>
    private void WaitForNextCycle()
    {
		while (Environment.TickCount - lastTS < PTIME)
		{
			Thread.Sleep(1);
		}
		lastTS += PTIME;
	}

    /// <summary>
    /// Without saveDialog, returns only the given message as a single user message; otherwise
    /// returns the stored history and ignores the message.
    /// </summary>
    public List<OpenAI.Chat.Message> GetOpenAIDialog(string message, bool saveDialog)
    {
        if(saveDialog == false)
        {
			return new List<OpenAI.Chat.Message> { new OpenAI.Chat.Message(Role.User, message) };
        }

		return GetOpenAIDialog();
    }

    /// <summary>
    /// Maps the stored role strings "System", "User" and "Assistant" to chat roles; matching is
    /// exact, and any other role is skipped.
    /// </summary>
    public List<OpenAI.Chat.Message> GetOpenAIDialog()
    {
        List<OpenAI.Chat.Message> tmpDialog = new List<OpenAI.Chat.Message>();

        for (int i = 0; i < dialog.Count; i++)
        {
            if (dialog[i].Role == "System")
            {
                tmpDialog.Add(new OpenAI.Chat.Message(Role.System, dialog[i].Content));
            }
            if (dialog[i].Role == "User")
            {
                tmpDialog.Add(new OpenAI.Chat.Message(Role.User, dialog[i].Content));
            }
            if (dialog[i].Role == "Assistant")
            {
                tmpDialog.Add(new OpenAI.Chat.Message(Role.Assistant, dialog[i].Content));
            }
        }

        return tmpDialog;
    }

    public void AddDialogMessage(string role, string content)
    {
        dialog.Add(new Message(role, content));
    }

    /// <summary>
    /// Overwrites an existing entry. Beyond the end, it appends only for index 0, which means an
    /// empty list; for example, index 3 on a list of two is ignored.
    /// </summary>
    public void SetDialogMessage(string role, string content, int index)
    {
        if (index < dialog.Count)
        {
            dialog[index].Role = role;
            dialog[index].Content = content;
        }
        else
        {
            if (index == 0)
            {
                dialog.Add(new Message(role, content));
            }
        }
    }

    public void Reset()
    {
        dialog.Clear();
    }

    /// <summary>
    /// Clears state and queues, then waits for the send thread. That thread ends only when client
    /// is null or not Open, so Join returns only after the socket has closed.
    /// </summary>
    public void Dispose()
    {
        dialog.Clear();
		isProcessingOutputQueue = false;
        isPaused = false;
        sessionInitialized = false;
        isReceivingAudio = false;
        inputAudioQueue.Clear();
        outputAudioQueue.Clear();
        outputAudioQueueThread.Clear();
        if (useSendThread == true && sendThread != null)
        {
            sendThread.Join();
        }
    }

    /// <summary>
    /// Whisper transcription object for the session; "all", in any case, leaves out the language so
    /// it is detected automatically.
    /// </summary>
    private JObject GetInputAudioTranscriptionObject()
    {
        var inputAudioTranscription = new JObject
        {
            { "model", "whisper-1" }
        };
        if (!string.Equals(transcriptionLanguage, "all", StringComparison.OrdinalIgnoreCase))
        {
            inputAudioTranscription["language"] = transcriptionLanguage;
        }
        return inputAudioTranscription;
    }
}
