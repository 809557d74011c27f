/*
 * Runs an endless outbound dialling loop during local working hours, calling each eligible callee
 * from a list fetched over HTTP or, failing that, read from a local JSON file. HandleOutboundCalls
 * refreshes the list on a timer, keeps local attempt counters across refreshes, and creates a
 * spoken intro per callee through aiController and audioController before dialling through sdkLib.
 * Call progress is read from the public outboundCallState field, which the wait loops only read,
 * so its changes come from outside the loop. Results are posted back to the list URL, and the
 * whole list, with local counters, is written to callData.json, which is the fallback source on
 * the next fetch.
 */
using PortSIP;
using System;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.RegularExpressions;
using SimpleJSON;
using System.IO;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net.Http.Json;

public class OutboundCallController
{
    public PhoneAssistant phoneAssistant;
    public PhoneAssistantRealtimeAPI phoneAssistantRealtimeAPI;
    public PortSIPLib sdkLib;
    public User user;
    public AIController aiController;
    public AudioController audioController;
    /// <summary>
    /// One static client is shared by both the list fetch and the status posts.
    /// </summary>
    private static HttpClient httpClient = new HttpClient();

    /// <summary>
    /// Holds one of "CallAttempt", "CallAnswered", "CallFinished", "CallSuccess" or "CallFailed" as
    /// compared below; it is set to "CallAttempt" just before each dial.
    /// </summary>
    public string outboundCallState = "";
    /// <summary>
    /// Stays -1 until the first dial; afterwards it keeps the last session id, which may be
    /// negative when a dial fails.
    /// </summary>
    public int outboundSessionId = -1;

    /// <summary>
    /// Overwritten from "maxCallRetries" on every list load; a callee is dialled while its
    /// callCount is at most this value, so 3 allows up to four dials.
    /// </summary>
    private int maxCallRetries = 3;
    private long callRetryDelay = 300000; // 5 minutes
    private long updateCallListInterval = 600000; // 10 minutes
    public bool waitForCalleeToAnswer = true;
    public float maxWaitTimeForCalleeToAnswer = 3.0f;
    /// <summary>
    /// The current list; callee nodes are edited in place (counters, intro text, status), and this
    /// whole node is what UpdateCallStatus saves to disk.
    /// </summary>
    private SimpleJSON.JSONNode callData;
    /// <summary>
    /// Points at the callee node being handled, which is the same object as the entry in callData,
    /// so its edits land in the list.
    /// </summary>
    public JSONNode outboundCallData;
    /// <summary>
    /// Milliseconds taken from DateTime.Now ticks; 0 forces a list load on the first pass.
    /// </summary>
    private long lastUpdateCallDataTimestamp = 0;

    public void SetPhoneAssistant(PhoneAssistant phoneAssistant)
    {
        this.phoneAssistant = phoneAssistant;
    }

    public void SetPhoneAssistant(PhoneAssistantRealtimeAPI phoneAssistant)
    {
        this.phoneAssistantRealtimeAPI = phoneAssistant;
    }


    public async Task HandleOutboundCalls()
    {
        // The first loop pass starts three seconds after the method is called.
        await Task.Delay(3000);

        // Makes the out-of-hours message appear once per out-of-hours stretch instead of every
        // minute.
        bool outOfIntervalLogged = false;

        while (true)
        {
            if(!IsInTimeInterval())
            {
                if (!outOfIntervalLogged)
                {
                    outOfIntervalLogged = true;
                    Logging.Log("Not in time interval for making calls; making calls only between 8:00 and 18:00", LogType.System);
                }
                
                await Task.Delay(60000);
                
                continue;
            }

            outOfIntervalLogged = false;
            
            long currentTimestamp = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            // With the default 600000 ms, the list is fetched again once more than ten minutes
            // have passed since the last successful load.
            if ((currentTimestamp - lastUpdateCallDataTimestamp) > updateCallListInterval)
            {
                JSONNode previousCallData = callData;
                callData = await GetCallData();
                // GetCallData already falls back to the local file, so null only comes back when
                // both the remote fetch and the file fail; the loop then retries every 10 seconds
                // without end.
                while (callData == null)
                {
                    Logging.Log("Could not get call data list", LogType.System);
                    
                    await Task.Delay(10000);
                    callData = await GetCallData();
                }

                // Keep the local attempt counters of the callees across list refreshes
                for (int i = 0; previousCallData != null && i < callData["callees"]!.Count; i++)
                {
                    JSONNode callee = callData["callees"]![i]!;
                    for (int j = 0; j < previousCallData["callees"]!.Count; j++)
                    {
                        JSONNode previous = previousCallData["callees"]![j]!;
                        // Only a higher previous count is copied, so counters never go down; for
                        // example a previous callCount of "2" against a fresh 0 restores 2 and the
                        // matching attempt timestamp, and with duplicate numbers the highest count
                        // wins.
                        if (previous["number"].Value == callee["number"].Value && previous["callCount"].AsInt > callee["callCount"].AsInt)
                        {
                            callee["callCount"] = previous["callCount"];
                            callee["lastCallAttemptTimestamp"] = previous["lastCallAttemptTimestamp"];
                        }
                    }
                }

                maxWaitTimeForCalleeToAnswer = Config.GetMaxWaitTimeForCalleeToAnswer();
            }

            for (int i = 0; i < callData["callees"]!.Count; i++)
            {
                // Every callee costs at least three seconds per pass, even when it is skipped.
                await Task.Delay(3000);

                outboundCallData = callData["callees"]![i]!;
                string username = GetUsername(outboundCallData);
                string phoneNumber = outboundCallData["number"];
                string prompt = outboundCallData["prompt"];
                // The "[name]" placeholder becomes the GetUsername result; with only a last name
                // set, that last name is used, and with no name it becomes an empty string.
                prompt = prompt.Replace("[name]", username);

                // Callees without callCount count as zero attempts; the value is stored as a
                // string and read back through AsInt.
                int callAttempt = outboundCallData["callCount"] != null ? outboundCallData["callCount"].AsInt : 0;
                if (!CanCallStatus(outboundCallData) || callAttempt > maxCallRetries)
                {
                    continue;
                }

                long diffMilliseconds = callRetryDelay;
                long timestamp = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                // A callee that has never been dialled skips the delay check and is dialled at
                // once.
                if (outboundCallData["lastCallAttemptTimestamp"] != null)
                {
                    // If the stored timestamp does not parse, timestamp stays at the current time,
                    // the difference is about 0, and the callee is skipped this pass.
                    if (long.TryParse(outboundCallData["lastCallAttemptTimestamp"].Value, out long lastCallAttemptTimestamp)) timestamp = lastCallAttemptTimestamp;

                    diffMilliseconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - timestamp;
                    if (diffMilliseconds < callRetryDelay)
                    {
                        continue;
                    }
                }

                // Timestamp and counter are written before dialling, so a dial that fails still
                // counts as an attempt and starts the retry delay.
                outboundCallData["lastCallAttemptTimestamp"] = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond).ToString();
                int attempt = outboundCallData["callCount"] == null ? 1 : outboundCallData["callCount"].AsInt + 1;
                outboundCallData["callCount"] = attempt.ToString();
                Logging.Log("--------------- Outbound Call Start --------------- ", LogType.System);
                Logging.Log("Calling " + username + " [" + phoneNumber + "]", LogType.System);
                Logging.Log("Attempt " + attempt.ToString(), LogType.System);
                Logging.Log("Prompt: " + prompt, LogType.System);

                // This call also gives the node an "id" when it has none, so later passes build
                // the same file name and reuse the cached audio until the next list load deletes
                // it.
                string introMessageFilePath = GetIntroMessageFilePath(outboundCallData);
                string introMessage = outboundCallData["assistantIntro"] != null ? outboundCallData["assistantIntro"].Value : "";

                if (!File.Exists(introMessageFilePath))
                {
                    Logging.Log("Creating intro message ...", LogType.System);
                    // Clearing the dialog and seeding it with the callee prompt makes the
                    // completion depend only on this callee's system prompt and the fixed user
                    // text that follows.
                    aiController.dialog.Clear();
                    aiController.SetDialogMessage("System", prompt, 0);
                    
                    if (string.IsNullOrWhiteSpace(introMessage))
                    {
                        introMessage = await aiController.CreateChatCompletion(user, "Hallo");
                        // Storing the generated intro on the node means a later pass, after the
                        // audio file has been deleted, converts the same text again instead of
                        // asking for a new completion.
                        outboundCallData["assistantIntro"] = introMessage;

                        introMessage = outboundCallData["assistantIntro"].Value;
                        Logging.Log("ConvertTextToSpeech: " + introMessage, LogType.System);
                        await audioController.ConvertTextToSpeech(outboundCallData["assistantIntro"].Value, introMessageFilePath, aiController, user);
                    }
                    else
                    {
                        Logging.Log("ConvertTextToSpeech: " + introMessage, LogType.System);
                        await audioController.ConvertTextToSpeech(introMessage, introMessageFilePath, aiController, user);
                    }
                }

                Logging.Log("Assistant: " + introMessage, LogType.System);

                outboundCallState = "CallAttempt";
                // A negative session id skips all waiting, status reporting and session cleanup
                // for this callee.
                outboundSessionId = sdkLib.call(phoneNumber, true, false);
                if (outboundSessionId >= 0)
                {
                    // The ring timeout is a fixed 30 one-second steps, so the loop ends when the
                    // state leaves "CallAttempt" or after about 30 seconds.
                    float waitForAnswerTimeInSeconds = 30.0f;
                    while (outboundCallState == "CallAttempt" && waitForAnswerTimeInSeconds > 0)
                    {
                        await Task.Delay(1000);
                        waitForAnswerTimeInSeconds--;
                    }
                    
                    // Only an unanswered call is hung up here; any other state moves on to the
                    // in-call polling loop.
                    if (outboundCallState == "CallAttempt" && waitForAnswerTimeInSeconds <= 0)
                    {
                        sdkLib.hangUp(outboundSessionId);
                    }
                    else
                    {
                        // Polls every three seconds until the state becomes "CallFinished" or
                        // "CallSuccess"; with neither assistant set, IsCallActive returns false
                        // and the call is dropped at the first check.
                        while (outboundCallState != "CallFinished" && outboundCallState != "CallSuccess")
                        {
                            await Task.Delay(3000);

                            if (!IsCallActive())
                            {
                                Logging.Log("Call not active, hangUp", outboundSessionId, LogType.System);
                                sdkLib.hangUp(outboundSessionId);
                                break;
                            }
                        }
                    }
                    
                    // Setting "status" makes CanCallStatus reject the callee from now on, while
                    // "CallAnswered" reports the call but leaves the status empty, so that callee
                    // stays eligible for later attempts.
                    if (outboundCallState == "CallSuccess")
                    {
                        outboundCallData["status"] = "success";
                        await UpdateCallStatus(outboundCallData, outboundCallState);
                    }
                    else if (outboundCallState == "CallFinished")
                    {
                        outboundCallData["status"] = "finished";
                        await UpdateCallStatus(outboundCallData, outboundCallState);
                    }
                    else if (outboundCallState == "CallAnswered")
                    {
                        await UpdateCallStatus(outboundCallData, outboundCallState);
                    }
                    else
                    {
                        if (outboundCallState == "CallAttempt" || outboundCallState == "CallFailed") Logging.Log("Could not reach " + username + " [" + phoneNumber + "]", LogType.System);
                        else Logging.Log("End of call to " + username + " [" + phoneNumber + "]", LogType.System);
                    }
                    
                    // phoneAssistant takes precedence; the session is hung up again and removed
                    // from whichever assistant is set, so no session entry outlives the call.
                    if (phoneAssistant != null)
                    {
                        Logging.Log("hangUp call", outboundSessionId, LogType.System);
                        sdkLib.hangUp(outboundSessionId);

                        Session searchedSession = phoneAssistant.GetSession(outboundSessionId);
                        if (searchedSession != null) phoneAssistant.RemoveSession(searchedSession);
                    }
                    else if (phoneAssistantRealtimeAPI != null)
                    {
                        Logging.Log("hangUp call", outboundSessionId, LogType.System);
                        sdkLib.hangUp(outboundSessionId);

                        SessionRealtimeAPI searchedSession = phoneAssistantRealtimeAPI.GetSession(outboundSessionId);
                        if (searchedSession != null) phoneAssistantRealtimeAPI.RemoveSession(searchedSession);
                    }

                    Logging.Log("--------------- Outbound Call End --------------- ", LogType.System);
                }
            }

            // Eligibility here checks only status and attempt count, not the retry delay, so a
            // callee waiting out its delay prevents the 10 second pause.
            bool conditionsNotMet = true;
            for (int i = 0; i < callData["callees"]!.Count; i++)
            {
                JSONNode callee = callData["callees"]![i]!;
                int attempt = callee["callCount"] != null ? callee["callCount"].AsInt : 0;
                if (CanCallStatus(callee) && attempt <= maxCallRetries)
                {
                    conditionsNotMet = false;
                    break;
                }
            }

            if (conditionsNotMet)
            {
                // Wait before checking again
                await Task.Delay(10000);
            }
        }
    }

    /// <summary>
    /// Returns false when no assistant is set.
    /// </summary>
    public bool IsCallActive()
    {
        if (phoneAssistant != null)
        {
            return phoneAssistant.IsCallActive();
        }
        else if(phoneAssistantRealtimeAPI != null)
        {
            return phoneAssistantRealtimeAPI.IsCallActive();
        }

        return false;
    }

    /// <summary>
    /// A missing status, an empty string or the literal text "null" means the callee may be called;
    /// any other value, such as "success" or "finished", excludes it.
    /// </summary>
    public bool CanCallStatus(JSONNode dataNode)
    {
        string status = dataNode["status"] != null ? dataNode["status"].Value : "";
        if (status == "" || status == "null")
        {
            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Joins the names with one space when both are set, otherwise returns whichever is set, or an
    /// empty string.
    /// </summary>
    public string GetUsername( JSONNode dataNode)
    {
        string firstname = dataNode["firstname"] != null ? dataNode["firstname"].Value : "";
        string lastname = dataNode["lastname"] != null ? dataNode["lastname"].Value : "";
        if (firstname != "" && lastname != "")
        {
            return firstname + " " + lastname;
        }
        else if (firstname != "")
        {
            return firstname;
        }
        else if (lastname != "")
        {
            return lastname;
        }

        return "";
    }

    /// <summary>
    /// Prefers "uid" over "id"; the "id" may be a GUID created by GetIntroMessageFilePath. The
    /// branch follows the outboundCallState field, and only the success and finished states are
    /// posted, while "CallAnswered" is just logged.
    /// </summary>
    public async Task UpdateCallStatus( JSONNode dataNode, string status)
    {
         string userUid = "";
        if (dataNode["uid"] != null)
        {
            userUid = dataNode["uid"].Value;
        }
        else if (dataNode["id"] != null)
        {
            userUid = dataNode["id"].Value;
        }
        
        string username = GetUsername(dataNode);
        string phoneNumber = dataNode["number"].Value;

        if (outboundCallState == "CallSuccess")
        {
            Logging.Log("Call to " + username + " [" + phoneNumber + "] finished with success", LogType.System);
            await UpdateCallStatus(userUid, username, "success");
        }
        else if (outboundCallState == "CallFinished")
        {
            Logging.Log("Call to " + username + " [" + phoneNumber + "] finished", LogType.System);
            await UpdateCallStatus(userUid, username, "finished");
        }
        else if (outboundCallState == "CallAnswered")
        {
            Logging.Log("Call to " + username + " [" + phoneNumber + "] disconnected", LogType.System);
        }
    }

    /// <summary>
    /// Both ends are inclusive and use local time: 18:00:00 exactly still counts as inside,
    /// 18:00:01 does not.
    /// </summary>
    public bool IsInTimeInterval()
    {
        TimeSpan fromTime = new TimeSpan(8, 0, 0);
        TimeSpan toTime = new TimeSpan(18, 0, 0);

        TimeSpan currentTime = DateTime.Now.TimeOfDay;

        if (currentTime >= fromTime && currentTime <= toTime)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any exception, a non-success status code (through EnsureSuccessStatusCode), an empty URL or
    /// a body without "callees" all fall through to GetLocalCallData.
    /// </summary>
    public async Task<JSONNode> GetCallData()
    {
        Logging.Log("Service ID: " + Config.serviceId, LogType.System);
        Logging.Log("Fetch call data list ...", LogType.System);

        try
        {
            string url = user.GetOutboundDataURL();
            Logging.Log("Outbound_list_url: " + url, LogType.System);

            if (!string.IsNullOrWhiteSpace(url))
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // The Host header is set to the host part of the same URL.
                    request.Headers.Host = new Uri(url).Host;

                    HttpResponseMessage response = await httpClient.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    string responseBody = await response.Content.ReadAsStringAsync();
                    Logging.Log("Fetch call data callback: " + responseBody, LogType.System);

                    JSONNode json = JSONNode.Parse(responseBody);
                    if (json["callees"] != null)
                    {
                        // Cached intro audio is cleared on every successful load, so each callee's
                        // intro is rebuilt on its next dial.
                        DeleteIntroMessages();

                        lastUpdateCallDataTimestamp = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                        maxCallRetries = json["maxCallRetries"] != null ? json["maxCallRetries"].AsInt : 3;
                        // The list gives seconds and the fields hold milliseconds:
                        // "callRetryDelay": 120 becomes 120000; a missing key restores the 300000
                        // default.
                        callRetryDelay = json["callRetryDelay"] != null ? json["callRetryDelay"].AsInt * 1000 : 300000;
                        updateCallListInterval = json["updateCallListInterval"] != null ? json["updateCallListInterval"].AsInt * 1000 : 600000;

                        Logging.Log("CALL SETTINGS:", LogType.System);
                        Logging.Log("maxCallRetries: " + maxCallRetries.ToString(), LogType.System);
                        Logging.Log("callRetryDelay: " + (callRetryDelay / 1000).ToString() + " seconds", LogType.System);
                        Logging.Log("updateCallListInterval: " + (updateCallListInterval / 1000).ToString() + " seconds", LogType.System);
                        
                        return json;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logging.Log(ex.Message, LogType.Error);
        }
        
        // The settings are only taken from the remote list when it is used; otherwise the local
        // file sets them.
        return await GetLocalCallData();
    }

    /// <summary>
    /// Reads the file that UpdateCallStatus writes, so local counters, intro texts and statuses
    /// from earlier runs are used again when the remote list cannot be loaded.
    /// </summary>
    public async Task<JSONNode> GetLocalCallData()
    {
        Logging.Log("Fetch local call data list ...", LogType.System);

        string callDataFilePath = Path.Combine(Tools.applicationInstallPath, "callData.json");
        // Without the file, null is returned and nothing is changed: intro files, settings and the
        // load timestamp stay as they were.
        if (File.Exists(callDataFilePath))
        {
            DeleteIntroMessages();

            JSONNode callData = JSONNode.Parse(File.ReadAllText(callDataFilePath));

            lastUpdateCallDataTimestamp = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            maxCallRetries = callData["maxCallRetries"] != null ? callData["maxCallRetries"].AsInt : 3;
            callRetryDelay = callData["callRetryDelay"] != null ? callData["callRetryDelay"].AsInt * 1000 : 300000;
            updateCallListInterval = callData["updateCallListInterval"] != null ? callData["updateCallListInterval"].AsInt * 1000 : 600000;

            Logging.Log("CALL SETTINGS:", LogType.System);
            Logging.Log("maxCallRetries: " + maxCallRetries.ToString(), LogType.System);
            Logging.Log("callRetryDelay: " + (callRetryDelay / 1000).ToString() + " seconds", LogType.System);
            Logging.Log("updateCallListInterval: " + (updateCallListInterval / 1000).ToString() + " seconds", LogType.System);

            return callData;
        }

        return null;
    }

    /// <summary>
    /// The directory is created on demand, so the returned path can always be written to by the
    /// text-to-speech step.
    /// </summary>
    public string GetIntroMessageFilePath(JSONNode dataNode)
    {
        string introMessagesDirectory = Path.Combine(Tools.applicationDataPath, "introMessage");
        if (!Directory.Exists(introMessagesDirectory))
        {
            Directory.CreateDirectory(introMessagesDirectory);
        }

        string username = GetUsername(dataNode);
        // A missing id becomes a new GUID and is written back to the node, so repeated calls for
        // the same node give the same path.
        string id = dataNode["id"] == null ? Guid.NewGuid().ToString() : dataNode["id"].Value;
        dataNode["id"] = id;

        string pattern = "[^a-zA-Z]";
        // Each character that is not an ASCII letter becomes an underscore, so a name such as "a.b
        // c" becomes "a_b_c".
        string cleanUsername = Regex.Replace(username, pattern, "_");

        return Path.Combine(Tools.applicationDataPath, "introMessage", "introMessage_" + cleanUsername + "_" + id + ".mp3");
    }

    public void DeleteIntroMessages()
    {

        string introMessagesDirectory = Path.Combine(Tools.applicationDataPath, "introMessage");
        if (Directory.Exists(introMessagesDirectory))
        {
            string[] files = Directory.GetFiles(introMessagesDirectory);
            foreach (string file in files)
            {
                // Each file has its own try, so one file that cannot be deleted does not stop the
                // rest from being removed.
                try
                {
                    File.Delete(file);
                }
                catch(Exception ex)
                {
                    Logging.Log("Error on deleting file " + file + ": " + ex.Message, LogType.System);
                }
            }
        }
    }

    public async Task UpdateCallStatus(string userUid, string username, string userStatus)
    {
        Logging.Log("Updating call status for " + username + " [" + userStatus + "]", LogType.System);

        try
        {
            // The body has the form {"uid": ..., "status": ...} and is posted to the same URL that
            // the list is fetched from.
            var jsonData = new { uid = userUid, status = userStatus };
            string json = JsonConvert.SerializeObject(jsonData);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            string url = user.GetOutboundDataURL();
            HttpResponseMessage response = await httpClient.PostAsync(url, content);
            
            // A failed post is only logged; the local file is still written below.
            if (response.IsSuccessStatusCode)
            {
                Logging.Log("Update call status for " + username + " with uid [" + userUid + "] success", LogType.System);
            }
            else
            {
                Logging.Log("Update call status for " + username + " with uid [" + userUid + "] failed", LogType.System);
            }

            string responseString = await response.Content.ReadAsStringAsync();
            Logging.Log("callback response " + responseString, LogType.System);
        }
        catch (Exception ex)
        {
            Logging.Log(ex.Message, LogType.Error);
        }

        try
        {
            Logging.Log("Updating local call data list ...", LogType.System);

            string callDataFilePath = Path.Combine(Tools.applicationInstallPath, "callData.json");
            // The whole current list is saved, not only this callee, including counters,
            // timestamps and generated intro texts.
            File.WriteAllText(callDataFilePath, callData.ToString());

            Logging.Log("Updating local call data list success", LogType.System);
        }
        catch (Exception ex)
        {
            Logging.Log("Updating local call data list exceptio: " + ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// True only when outbound calls are enabled in Config and waitForCalleeToAnswer is set.
    /// </summary>
    public bool ShouldWaitForIntro()
    {
        if (Config.makeOutboundCalls && waitForCalleeToAnswer)
        {
            return true;
        }

        return false;
    }
}
