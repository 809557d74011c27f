/*
 * Wraps an OpenAI client to turn recorded speech into text, answer it either through the chat
 * completion endpoint or through an Assistants thread, and turn answers back into audio files.
 * Init reads Config to choose between the assistant path and loading a local knowledge file whose
 * items carry precomputed embeddings; AddKnowledge then embeds a question and appends the content
 * of the most similar item. The chatMessages list is the shared dialog state: slot 0 holds the
 * system prompt, and both answer paths append the assistant's replies to it. The assistant path
 * keeps one thread id across calls and drives a create-message, create-run, poll, list-messages
 * sequence over raw HTTP using the client's API key.
 */
using OpenAI;
using OpenAI.Chat;
using OpenAI.Assistants;
using OpenAI.Models;
using OpenAI.Audio;
using OpenAI.Embeddings;

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.Net;
using System.Net.Http;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Collections.Generic;
using System.Runtime.CompilerServices;

    /// <summary>
    /// Holds one conversation's state, so a separate instance is needed for each independent
    /// dialog.
    /// </summary>
    public class AIController
    {
        /// <summary>
        /// Expected shape is {"items":[{"content":{...},"embedding":[...]}]}; it stays null until
        /// LoadKnowledge runs, which Init skips in assistant mode or when the answer type is not
        /// LLM.
        /// </summary>
        public JObject knowledgeJson;
        public OpenAIClient openAIClient;
        /// <summary>
        /// Milliseconds, applied as WebRequest.Timeout on each raw Assistants request.
        /// </summary>
        public int assistantTimeout = 10000;
        /// <summary>
        /// Empty means no thread yet; AskAssistant creates one on its first call and reuses it
        /// afterwards. Reset does not clear it.
        /// </summary>
        public string assistantThreadId = "";
        /// <summary>
        /// Slot 0 is the system prompt once CreateChatCompletion has run; later entries are user
        /// and assistant turns in order.
        /// </summary>
        public List<OpenAI.Chat.Message> chatMessages = new List<OpenAI.Chat.Message>();

        public AIController(string apiKey, User user)
        {
            // The key stored here is read back through OpenAIAuthentication.ApiKey by the raw HTTP
            // helpers below, so both paths share one credential and base URL.
            openAIClient = new OpenAIClient(new OpenAIAuthentication(apiKey, "", null), Config.GetOpenAIURL());
        }

        public async Task Init()
        {
            // Outside LLM mode nothing is loaded, which leaves knowledgeJson null and makes
            // UseKnowledge return false.
            if (Config.answerType != Config.AnswerTypes.LLM)
            {
                return;
            }
            if (Config.useAssistant)
            {
                await LoadAssistant();
            }
            else
            {
                await LoadKnowledge();
            }
        }

        public async Task LoadAssistant()
        {
        }

        public async Task LoadKnowledge()
        {
            Logging.Log("Loading knowledge file ...", LogType.System);
            await Task.Delay(300);
            // Fallback with an empty items array, so AddKnowledge can iterate it; UseKnowledge
            // returns false for it.
            string defaultKnowledgeText = "{\"items\":[]}";
            string path = Path.Combine(Tools.applicationInstallPath, "knowledge/knowledge_content.json");
            if (File.Exists(path))
            {
                // Not wrapped in try, so a malformed file throws out to the caller of Init.
                knowledgeJson = JObject.Parse(File.ReadAllText(path));
            } else
            {
                knowledgeJson = JObject.Parse(defaultKnowledgeText);
            }
            Logging.Log("Knowledge file loaded", LogType.System);
        }

        /// <summary>
        /// True only in LLM mode when the first item has both content and embedding; later items
        /// are not inspected.
        /// </summary>
        public bool UseKnowledge()
        {
            if (Config.answerType != Config.AnswerTypes.LLM)
            {
                return false;
            }
            if (knowledgeJson == null || knowledgeJson["items"] == null)
            {
                return false;
            }
            if (((JArray)knowledgeJson["items"]).Count <= 0)
            {
                return false;
            }
            if (((JArray)knowledgeJson["items"])[0]["content"] == null)
            {
                return false;
            }
            if (((JArray)knowledgeJson["items"])[0]["embedding"] == null)
            {
                return false;
            }
            return true;
        }

        public bool UseAssistant()
        {
            if (Config.answerType != Config.AnswerTypes.LLM)
            {
                return false;
            }
            return Config.useAssistant;
        }

        /// <summary>
        /// Returns the text unchanged when embedding fails, otherwise appends the content of the
        /// item whose stored embedding scores highest against the text's embedding.
        /// </summary>
        public async Task<string> AddKnowledge(string text)
        {
            double[] embedding = await CreateEmbeddings(text);
            // CreateEmbeddings returns an empty array on failure; 1536 is the length of Ada-002
            // vectors, so only a successful embedding triggers the scan.
            if (embedding.Length == 1536)
            {
                // Starts below any real score so the first item is always taken, then replaced
                // only by a strictly higher score. For scores 0.71, 0.83, 0.83 the second item
                // wins and ties keep the earlier one. With no items, bestContent stays {} and "{}"
                // is appended.
                double highestSimilarity = float.MinValue;
                var bestContent = JObject.Parse("{}");
                foreach (var item in knowledgeJson["items"])
                {
                    // Embeddings are stored as JSON arrays and converted to double[] for the
                    // similarity call.
                    var itemEmbedding = JArray.Parse(item["embedding"].ToString()).ToObject<double[]>();
                    double similarity = Tools.CalculateSimilarity(embedding, itemEmbedding);
                    if (similarity > highestSimilarity)
                    {
                        highestSimilarity = similarity;
                        // The cast requires each item's content to be a JSON object.
                        bestContent = (JObject)item["content"];
                    }
                }
                // Appends a fixed German hint followed by the chosen content serialized as JSON.
                text = text + "\n" + "Informationen zu der Antwort, kannst du hier finden: " + bestContent.ToString();
            }
            return text;
        }

        // Run an Assistant:
        public async Task<string> AskAssistant(string text, string assistantDescription)
        {
            Logging.Log("AskAssistant ...", LogType.System);
            // Re-read from stored preferences on each call, with the config value as default, so
            // CreateRunAsync sends the current id.
            Config.assistantId = Tools.GetPrefs("AssistantId", Config.assistantId);
            var answer = "";
            try
            {
                // Only the first call creates a thread; every later call appends to the same
                // thread, so the assistant sees the whole conversation.
                if (assistantThreadId == "")
                {
                    Logging.Log("CreateThreadAsync ...", LogType.Info);
                    var threadJson = await CreateThreadAsync(text);
                    // A failed request yields an empty string, which JObject.Parse rejects; the
                    // catch below logs that and the method returns an empty answer.
                    var threadValue = JObject.Parse(threadJson);
                    if (threadValue.ContainsKey("id"))
                    {
                        assistantThreadId = threadValue["id"].ToString();
                        Logging.Log("ThreadId: " + assistantThreadId, LogType.Info);
                    } else
                    {
                        Logging.Log("No threadId", LogType.Info); 
                        return "";
                    }
                }

                Logging.Log("CreateMessageAsync ...", LogType.Info);
                var messageJson = await CreateMessageAsync(text, assistantThreadId);
                var messageValue = JObject.Parse(messageJson);
                if (messageValue.ContainsKey("id"))
                {
                    Logging.Log("MessageId: " + messageValue["id"].ToString(), LogType.Info);
                }
                else
                {
                    Logging.Log("No messageId", LogType.Info);
                    return "";
                }

                // The message must exist on the thread before the run starts, otherwise the run
                // would not include it.
                Logging.Log("CreateRunAsync ...", LogType.Info);
                var runJson = await CreateRunAsync(assistantThreadId);
                var runValue = JObject.Parse(runJson);
                string runId = "";
                if (runValue.ContainsKey("id"))
                {
                    runId = runValue["id"].ToString();
                    Logging.Log("RunId: " + runId, LogType.Info);
                }
                else
                {
                    Logging.Log("No runId", LogType.Info);
                    return "";
                }

                // Polls every 2 s for at most 60 s, which is up to 30 status checks. Statuses such
                // as queued or in_progress keep the loop going, and completed exits with a result.
                bool isCompleted = false;
                int timer = 60000;
                int retrieveStatusInterval = 2000;
                while (timer > 0 && !isCompleted)
                {
                    await Task.Delay(retrieveStatusInterval);
                    timer -= retrieveStatusInterval;
                    var statusJson = await RetrieveRunAsync(assistantThreadId, runId);
                    var statusValue = JObject.Parse(statusJson);
                    string status = "";
                    if (statusValue.ContainsKey("status"))
                    {
                        status = statusValue["status"].ToString();
                    }
                    else
                    {
                        Logging.Log("No status", LogType.Info);
                        return "";
                    }
                    if (status == "completed")
                    {
                        isCompleted = true;
                    }
                    else if (status == "failed" || status == "cancelled" || status == "expired")
                    {
                        // A terminal failure status ends polling with isCompleted false, so the
                        // answer stays empty but is still logged below.
                        timer = 0;
                    }
                    Logging.Log("Status: " + status, LogType.Info);
                }

                if (isCompleted)
                {
                    Logging.Log("Get response ...", LogType.Info);
                    var respMessagesJson = await ListMessagesAsync(assistantThreadId);
                    var respMessageValue = JObject.Parse(respMessagesJson);
                    if (respMessageValue.ContainsKey("data"))
                    {
                        // Takes the text value of the first content part of the first message in
                        // the returned list.
                        answer = respMessageValue["data"][0]["content"][0]["text"]["value"].ToString();
                    }
                    else
                    {
                        Logging.Log("No data", LogType.Info);
                        return "";
                    }
                }

                // Strips segments delimited by 【 and 】, which Assistants replies use for source
                // citations, so they are not spoken.
                answer = Tools.RemoveBetween(answer, "【", "】");
                Logging.Log("--------------- Response ---------------", LogType.LLM);
                Logging.Log(answer, LogType.LLM);
                Logging.Log("----------------------------------------", LogType.LLM);
                if (!string.IsNullOrWhiteSpace(answer))
                {
                    // Only the reply is recorded in chatMessages; the user's text lives on the
                    // server-side thread.
                    chatMessages.Add(new OpenAI.Chat.Message(Role.Assistant, answer));
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message, LogType.Error);
            }
            return answer;
        }

        /// <summary>
        /// Creates an empty thread with a bodyless POST and returns the raw JSON response, or an
        /// empty string when the request throws. The helpers below follow the same pattern: a
        /// bearer key plus a beta header that selects the v2 Assistants API.
        /// </summary>
        public async Task<string> CreateThreadAsync(string text)
        {
            var result = "";
            try
            {
                string endpoint = Config.GetOpenAIURL() + "/v1/threads";
                WebRequest tRequest = WebRequest.Create(endpoint);
                tRequest.Timeout = assistantTimeout;
                tRequest.Method = "POST";
                tRequest.ContentType = "application/json; charset=utf-8";
                tRequest.Headers["Authorization"] = "Bearer " + openAIClient.OpenAIAuthentication.ApiKey;
                tRequest.Headers["OpenAI-Beta"] = "assistants=v2";
                tRequest.PreAuthenticate = true;
                // GetResponse blocks and throws WebException for non-success status codes, which
                // the catch turns into an empty result.
                WebResponse tResponse = tRequest.GetResponse();
                using (Stream tStream = tResponse.GetResponseStream())
                {
                    StreamReader tReader = new StreamReader(tStream, Encoding.UTF8);
                    result = tReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message, LogType.Error);
            }
            return result;
        }

        /// <summary>
        /// Posts {"role":"user","content":text} to the thread and returns the created message's
        /// JSON, or an empty string on error.
        /// </summary>
        public async Task<string> CreateMessageAsync(string text, string threadId)
        {
            var result = "";
            try
            {
                string endpoint = Config.GetOpenAIURL() + "/v1/threads/" + threadId + "/messages";
                WebRequest tRequest = WebRequest.Create(endpoint);
                tRequest.Timeout = assistantTimeout;
                tRequest.Method = "POST";
                tRequest.ContentType = "application/json; charset=utf-8";
                tRequest.Headers["Authorization"] = "Bearer " + openAIClient.OpenAIAuthentication.ApiKey;
                tRequest.Headers["OpenAI-Beta"] = "assistants=v2";
                tRequest.PreAuthenticate = true;
                var body = new JObject();
                body["role"] = "user";
                body["content"] = text;
                // The body must be written and its stream closed before GetResponse sends the
                // request.
                using (var sw = new StreamWriter(tRequest.GetRequestStream()))
                {
                    string json = body.ToString(Formatting.None);
                    sw.Write(json);
                }
                WebResponse tResponse = tRequest.GetResponse();
                using (Stream tStream = tResponse.GetResponseStream())
                {
                    StreamReader tReader = new StreamReader(tStream, Encoding.UTF8);
                    result = tReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message, LogType.Error);
            }
            return result;
        }

        /// <summary>
        /// Starts a run of the configured assistant on the thread and returns its JSON, whose id is
        /// needed for polling.
        /// </summary>
        public async Task<string> CreateRunAsync(string threadId)
        {
            var result = "";
            try
            {
                string endpoint = Config.GetOpenAIURL() + "/v1/threads/" + threadId + "/runs";
                WebRequest tRequest = WebRequest.Create(endpoint);
                tRequest.Timeout = assistantTimeout;
                tRequest.Method = "POST";
                tRequest.ContentType = "application/json; charset=utf-8";
                tRequest.Headers["Authorization"] = "Bearer " + openAIClient.OpenAIAuthentication.ApiKey;
                tRequest.Headers["OpenAI-Beta"] = "assistants=v2";
                tRequest.PreAuthenticate = true;
                var body = new JObject();
                body["assistant_id"] = Config.assistantId;
                using (var sw = new StreamWriter(tRequest.GetRequestStream()))
                {
                    string json = body.ToString(Formatting.None);
                    sw.Write(json);
                }
                WebResponse tResponse = tRequest.GetResponse();
                using (Stream tStream = tResponse.GetResponseStream())
                {
                    StreamReader tReader = new StreamReader(tStream, Encoding.UTF8);
                    result = tReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message, LogType.Error);
            }
            return result;
        }

        /// <summary>
        /// Reads one snapshot of the run, whose status field AskAssistant polls.
        /// </summary>
        public async Task<string> RetrieveRunAsync(string threadId, string runId)
        {
            var result = "";
            try
            {
                string endpoint = Config.GetOpenAIURL() + "/v1/threads/" + threadId + "/runs/" + runId;
                WebRequest tRequest = WebRequest.Create(endpoint);
                tRequest.Timeout = assistantTimeout;
                tRequest.Method = "GET";
                tRequest.Headers["Authorization"] = "Bearer " + openAIClient.OpenAIAuthentication.ApiKey;
                tRequest.Headers["OpenAI-Beta"] = "assistants=v2";
                tRequest.PreAuthenticate = true;
                WebResponse tResponse = tRequest.GetResponse();
                using (Stream tStream = tResponse.GetResponseStream())
                {
                    StreamReader tReader = new StreamReader(tStream, Encoding.UTF8);
                    result = tReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message, LogType.Error);
            }
            return result;
        }

        /// <summary>
        /// Returns the thread's message list as raw JSON for AskAssistant to extract the reply.
        /// </summary>
        public async Task<string> ListMessagesAsync(string threadId)
        {
            var result = "";
            try
            {
                string endpoint = Config.GetOpenAIURL() + "/v1/threads/" + threadId + "/messages";
                WebRequest tRequest = WebRequest.Create(endpoint);
                tRequest.Timeout = assistantTimeout;
                tRequest.Method = "GET";
                tRequest.ContentType = "application/json; charset=utf-8";
                tRequest.Headers["Authorization"] = "Bearer " + openAIClient.OpenAIAuthentication.ApiKey;
                tRequest.Headers["OpenAI-Beta"] = "assistants=v2";
                tRequest.PreAuthenticate = true;
                WebResponse tResponse = tRequest.GetResponse();
                using (Stream tStream = tResponse.GetResponseStream())
                {
                    StreamReader tReader = new StreamReader(tStream, Encoding.UTF8);
                    result = tReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message, LogType.Error);
            }
            return result;
        }

        /// <summary>
        /// Sends the whole history each time. For example, history [system, user1, assistant1]
        /// becomes [system', user1, assistant1, user2] before the request, and assistant2 is
        /// appended after it. If the request throws, the user turn stays in the history without a
        /// reply.
        /// </summary>
        public async Task<string> CreateChatCompletion(string text, string assistantDescription, User user)
        {
            Logging.Log("CreateChatCompletion ...", LogType.Info);
            long startTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
            var answer = "";
            try
            {
                // Reserves slot 0, which is then overwritten on every call so a changed
                // description takes effect immediately.
                if (chatMessages.Count <= 0)
                {
                    chatMessages.Add(new OpenAI.Chat.Message(Role.System, ""));
                }
                chatMessages[0] = new OpenAI.Chat.Message(Role.System, assistantDescription);
                chatMessages.Add(new OpenAI.Chat.Message(Role.User, text));

                var chatModel = GetChatModel(user);
                Logging.Log("Using ChatModel: " + chatModel, LogType.LLM);

                var chatRequest = new ChatRequest(chatMessages,
                    model: chatModel
                    );
                var result = await openAIClient.ChatEndpoint.GetCompletionAsync(chatRequest);
                // FirstChoice converts to the text of the first completion choice.
                answer = result.FirstChoice;
                Logging.Log("--------------- Response ---------------", LogType.LLM);
                Logging.Log(answer, LogType.LLM);
                Logging.Log("----------------------------------------", LogType.LLM);
                if (!string.IsNullOrWhiteSpace(answer))
                {
                    chatMessages.Add(new OpenAI.Chat.Message(Role.Assistant, answer));
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message, LogType.Error);
            }
            long stopTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
            Logging.Log("CreateChatCompletion duration: " + (stopTime - startTime).ToString(), LogType.LLM);
            return answer;
        }

        public async Task<string> CreateChatCompletion(User user, string text, bool useAssistantDescription = true, bool saveDialog = true)
        {
            int count = chatMessages.Count;
            // Uses the user's configured description unless the caller opts out and a history
            // exists, in which case the current system prompt is kept.
            string assistantDescription = useAssistantDescription || count == 0 ? user.config["Assistant-Description"].Value : chatMessages[0].Content;
            var answer = await CreateChatCompletion(text, assistantDescription, user);
            if (!saveDialog)
            {
                // Undoes everything this call appended. With count 3, the call leaves 5 messages
                // and RemoveRange(3, 2) restores 3. With count 0, the call adds system, user and
                // assistant, and Math.Max keeps the new system prompt while removing the other 2.
                chatMessages.RemoveRange(Math.Max(count, 1), chatMessages.Count - Math.Max(count, 1));
            }
            return answer;
        }

        public string GetChatModel(User user)
        {
            return Config.GetChatModel(user);
        }

        public async Task<string> ConvertSpeechToText(string path)
        {
            // A missing recording returns an empty string without contacting the service.
            if (!File.Exists(path))
            {
                Logging.Log("Could not find audio recording file", LogType.Error);
                return "";
            }
            Logging.Log("Convert speech to text ...", LogType.System);
            long startTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
            string result = await ConvertSpeechToTextOnline(path);
            Logging.Log("--------------- Speech to Text ---------------", LogType.STT);
            Logging.Log(result, LogType.STT);
            Logging.Log("----------------------------------------------", LogType.STT);
            long stopTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
            Logging.Log("Transcription (STT) duration: " + (stopTime - startTime).ToString() + "ms", LogType.STT);
            return result;
        }

        public async Task<string> ConvertSpeechToTextOnline(string path)
        {
            // Transcription language is fixed to German, and the full path is required by the
            // request.
            var request = new AudioTranscriptionRequest(fullPath: Path.GetFullPath(path), language: "de");
            return await openAIClient.AudioEndpoint.CreateTranscriptionTextAsync(request);
        }

        /// <summary>
        /// Synthesizes the whole text, ignores streamed chunks, and writes the complete audio to a
        /// new file in the app data audio folder. The name follows response-dd-MM-yyyy_HH-mm-ss-fff
        /// plus the lowercased format as extension; millisecond precision keeps rapid calls from
        /// colliding. WriteAllBytesAsync does not create directories, so the audio folder must
        /// already exist.
        /// </summary>
        public async Task<string> ConvertTextToSpeech(string text, SpeechResponseFormat format)
        {
            var response = await openAIClient.AudioEndpoint.CreateSpeechAsync(new SpeechRequest(text,
                voice: Config.GetSpeechVoice(), responseFormat: format),
                async (chunkCallback) =>
                {
                    await Task.CompletedTask;
                });
            var buffer = response.ToArray();
            string filePath = Path.Combine(Tools.applicationDataPath, string.Format("audio/response-{0}.{1}", DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss-fff"), format.ToString().ToLower()));
            await File.WriteAllBytesAsync(filePath, buffer);
            return filePath;
        }

        /// <summary>
        /// Same synthesis, but writes to the caller's path and overwrites any existing file.
        /// </summary>
        public async Task ConvertTextToSpeech(string text, string filePath, SpeechResponseFormat format)
        {
            var response = await openAIClient.AudioEndpoint.CreateSpeechAsync(new SpeechRequest(text,
                voice: Config.GetSpeechVoice(), responseFormat: format),
                async (chunkCallback) =>
                {
                    await Task.CompletedTask;
                }
            );
            var buffer = response.ToArray();
            await File.WriteAllBytesAsync(filePath, buffer);
        }

        /// <summary>
        /// Returns the first embedding vector from Ada-002, or an empty array when the call fails
        /// or returns no data; AddKnowledge relies on that length to detect failure.
        /// </summary>
        public async Task<double[]> CreateEmbeddings(string content)
        {
            Logging.Log("CreateEmbeddings ...", LogType.System);
            double[] embedding = new double[0];
            try
            {
                var result = await openAIClient.EmbeddingsEndpoint.CreateEmbeddingAsync(content, OpenAI.Models.Model.Embedding_Ada_002);
                if (result.Data != null && result.Data.Count > 0 && result.Data[0].Embedding != null)
                {
                    embedding = result.Data[0].Embedding.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message, LogType.Error);
            }
            Logging.Log("vector length " + embedding.Length.ToString(), LogType.System);
            return embedding;
        }

        /// <summary>
        /// Also removes the system prompt; the next CreateChatCompletion recreates slot 0. The
        /// assistant thread id is kept.
        /// </summary>
        public void Reset()
        {
            chatMessages.Clear();
        }

        /// <summary>
        /// Exposes the same list instance, so callers' changes alter the live history.
        /// </summary>
        public List<OpenAI.Chat.Message> dialog => chatMessages;

        /// <summary>
        /// The role string must exactly match a Role enum member name, otherwise Enum.Parse throws
        /// ArgumentException.
        /// </summary>
        public void AddDialogMessage(string role, string content)
        {
            chatMessages.Add(new OpenAI.Chat.Message(Enum.Parse<Role>(role), content));
        }

        /// <summary>
        /// An index past the end appends instead of filling gaps, and a negative index throws from
        /// the list indexer.
        /// </summary>
        public void SetDialogMessage(string role, string content, int index)
        {
            var message = new OpenAI.Chat.Message(Enum.Parse<Role>(role), content);
            if (index < chatMessages.Count)
            {
                chatMessages[index] = message;
            }
            else
            {
                chatMessages.Add(message);
            }
        }

        /// <summary>
        /// After this the client is null, so any later call that uses it fails.
        /// </summary>
        public void Dispose()
        {
            openAIClient?.Dispose();
            openAIClient = null;
            chatMessages.Clear();
        }
    }
