/*
 * Writes timestamped, typed log lines to the console and keeps a lock-guarded list of call log
 * entries, which can be written to a JSON file under the application data folder or posted to the
 * backend. Entries build up through AddCallLog until ClearCallLogs empties the list. Saving or
 * sending works on a copy and leaves the list as it is. File and network failures are caught and
 * logged as Error lines instead of reaching the caller.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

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

/// <summary>
/// Log output with time and type to the console, and the call log of the current call:
/// saved to the data folder, or sent to the backend when the user's web log is on.
/// </summary>
public static class Logging
{
    /// <summary>
    /// Shared by all callers and locked on itself for every read and write.
    /// </summary>
    static readonly List<CallLog> callLogs = new List<CallLog>();

    public static void Log(string message, LogType type = LogType.Info)
    {
        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + type + "] " + message);
    }

    public static void Log(string message, int id, LogType type)
    {
        Log("[" + id + "] " + message, type);
    }

    public static void Log(string message, string id, LogType type)
    {
        Log("[" + id + "] " + message, type);
    }

    public static void AddCallLog(string text, string caller, Action action)
    {
        lock (callLogs)
        {
            // The action is stored only as the text of its ToString.
            callLogs.Add(new CallLog { caller_number = caller, text = text, action = action.ToString() });
        }
    }

    public static void ClearCallLogs()
    {
        lock (callLogs)
        {
            callLogs.Clear();
        }
    }

    public static Task SaveCallLogsAsync()
    {
        return SaveCallLogsAsync(CurrentCallLogs());
    }

    public static async Task SaveCallLogsAsync(List<CallLog> logs)
    {
        try
        {
            string json = JsonConvert.SerializeObject(logs);
            string folder = Path.Combine(Tools.applicationDataPath, "calllogs");
            Directory.CreateDirectory(folder);
            // The millisecond timestamp in the name keeps saves made within the same second in
            // separate files.
            await File.WriteAllTextAsync(Path.Combine(folder, "call-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".json"), json);
        }
        catch (Exception e)
        {
            Log("SaveCallLogsAsync exception: " + e.Message, LogType.Error);
        }
    }

    public static Task SendAllCallLogsAsync()
    {
        return SendAllCallLogsAsync(CurrentCallLogs());
    }

    public static Task SendAllCallLogsAsync(List<CallLog> logs)
    {
        return PostToBackendAsync("calllogs", JsonConvert.SerializeObject(logs));
    }

    public static Task SendStatusLogAsync(object state)
    {
        return PostToBackendAsync("status", JsonConvert.SerializeObject(new { status = state.ToString(), serviceId = Config.serviceId }));
    }

    static List<CallLog> CurrentCallLogs()
    {
        lock (callLogs)
        {
            // Returns a copy taken under the lock, so serializing it later needs no lock and is
            // unaffected by concurrent adds or clears.
            return new List<CallLog>(callLogs);
        }
    }

    static async Task PostToBackendAsync(string route, string json)
    {
        try
        {
            using HttpClient client = new HttpClient();
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The target is the API URL, then the user key, a slash and the route.
            // EnsureSuccessStatusCode turns a non-success reply into an exception, which the catch
            // logs.
            var response = await client.PostAsync(Config.GetApiURL() + Tools.UserKey + "/" + route, content);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception e)
        {
            Log("Sending " + route + " to the backend failed: " + e.Message, LogType.Error);
        }
    }
}
