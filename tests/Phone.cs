using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using ai_phone_service;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Wave;
using SimpleJSON;
using Xunit;

/// <summary>The tests that run the program in this process run one after another: the program's state is static.</summary>
[CollectionDefinition("Program")]
public class ProgramCollection { }

/// <summary>The console output of the program and the services stand-in, kept for the tests to read.</summary>
public sealed class LogCapture : TextWriter
{
    readonly StringBuilder text = new();
    public override Encoding Encoding => Encoding.UTF8;
    public override void Write(char value) { lock (text) text.Append(value); }
    public override void Write(string value) { lock (text) text.Append(value); }
    public override void WriteLine(string value) { lock (text) text.Append(value).Append('\n'); }
    public int Mark() { lock (text) return text.Length; }
    public string Since(int mark) { lock (text) return text.ToString(mark, text.Length - mark); }
}

/// <summary>
/// The program started as Worker starts it, with the install files and the Ozeki stand-in's calls folder of one test,
/// against the services stand-in (started once for all tests). Calls are placed as the README says: a caller WAV in
/// the calls folder, the answer read back from what the caller heard.
/// </summary>
public sealed class Phone : IDisposable
{
    public static readonly string Root = Directory.CreateTempSubdirectory("ai-phone-tests-").FullName;
    public static readonly string ServicesData = Path.Combine(Root, "services");
    public static readonly string DataPath = Path.Combine(Root, "data", "Brightline Systems", "AI-Phone");
    static readonly LogCapture log = new();
    /// <summary>
    /// A snapshot of Config's settable static fields, taken before any test changes them. Start
    /// writes them back, so a field set by one test, such as holdOnAttendedTransfer, does not carry
    /// into the next. Literal and readonly fields are left out because they cannot be set back.
    /// </summary>
    static readonly Dictionary<FieldInfo, object> configDefaults = typeof(Config).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(field => !field.IsLiteral && !field.IsInitOnly).ToDictionary(field => field, field => field.GetValue(null));
    static Task<StandIns.Services> services;

    public readonly string Calls = Directory.CreateTempSubdirectory("calls-").FullName;
    readonly Worker worker = new(NullLogger<Worker>.Instance);
    /// <summary>
    /// The mark is taken when the Phone is built, so Log holds only output from this program on.
    /// </summary>
    readonly int logMark = log.Mark();
    readonly DateTime started = DateTime.Now;

    /// <summary>
    /// Runs when the test assembly loads, before any test, so from the first start the program
    /// writes its data under Root and its console output into the capture.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Console.SetOut(log);
    }

    public static Task StartServices()
    {
        // The lock lets callers running at the same time, such as WatchdogTests beside the others,
        // share one start. The task is cached, so later callers await the same one, even one that
        // failed.
        lock (log)
        {
            return services ??= StandIns.Services.StartAsync(ServicesData);
        }
    }

    /// <summary>The shipped install user-config.json, for a test to change.</summary>
    public static JSONNode UserConfig()
    {
        var config = JSONNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "shipped-user-config.json")));
        config["Assistant-Intro"] = "Hallo";
        return config;
    }

    /// <summary>Writes the install files (config.json names the user key, if any, and the OpenAI address) and starts the program through Worker.</summary>
    public static async Task<Phone> Start(JSONNode userConfig, string userKey = "", string openAIURL = "http://localhost:3000")
    {
        await StartServices();
        // Config defaults are restored before each start; see configDefaults.
        foreach (var (field, value) in configDefaults)
        {
            field.SetValue(null, value);
        }
        var phone = new Phone();
        // Each Phone has its own calls folder, so the call files of different tests never mix.
        Environment.SetEnvironmentVariable("OZEKI_CALLS_DIR", phone.Calls);
        // An empty UserKey leaves the program on the local user-config.json, which the StartTests
        // of local user data rely on.
        File.WriteAllText(Path.Combine(Tools.applicationInstallPath, "config.json"),
            "{\"UserKey\":\"" + userKey + "\",\"ApiURL\":\"http://localhost:3000/api/user/\",\"OpenAIURL\":\"" + openAIURL + "\"}");
        File.WriteAllText(Path.Combine(Tools.applicationInstallPath, "user-config.json"), userConfig.ToString());
        // User data is loaded before the program, in the same order Worker uses.
        await phone.worker.LoadUserData();
        phone.worker.LoadProgram();
        return phone;
    }

    /// <summary>Starts the program on the shipped user config with a test's changes, once its line is registered.</summary>
    public static async Task<Phone> Started(Action<JSONNode> change = null)
    {
        var userConfig = UserConfig();
        change?.Invoke(userConfig);
        var phone = await Start(userConfig);
        await phone.WaitForLog("Registration succeeded - Online!");
        return phone;
    }

    /// <summary>Stores user data on the backend stand-in under a new key, and returns the key.</summary>
    public static string PutOnBackend(JSONNode userData)
    {
        string key = "key-" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(Path.Combine(ServicesData, "users"));
        File.WriteAllText(Path.Combine(ServicesData, "users", key + ".json"), userData.ToString());
        return key;
    }

    /// <summary>
    /// program is a private field of Worker, read by reflection. Dispose allows it to be null.
    /// </summary>
    public ISoftphoneProgram Program => (ISoftphoneProgram)typeof(Worker).GetField("program", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);

    /// <summary>What the program and the services stand-in logged since this program started.</summary>
    public string Log => log.Since(logMark);

    public async Task<string> WaitForLog(string text, int seconds = 30)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(100))
        {
            if (Log.Contains(text)) return Log;
        }
        throw new TimeoutException("Not logged: " + text + "\n" + Log);
    }

    /// <summary>A caller WAV (8 kHz, as on a phone line) saying each text in turn.</summary>
    public void Call(string caller, params string[] says)
    {
        Call(caller, says.Select(text => ToneCode.Encode(text, 8000)).ToArray());
    }

    public void Call(string caller, params float[][] parts)
    {
        for (int i = 0; i < parts.Length; i++)
        {
            // A single part is named caller.wav; several parts are numbered from 1.
            string name = parts.Length == 1 ? caller + ".wav" : caller + "." + (i + 1) + ".wav";
            // The WAV is written outside the calls folder and only then moved in, so it appears
            // there whole.
            string temporary = Path.Combine(Root, name);
            using (var writer = new WaveFileWriter(temporary, new WaveFormat(8000, 16, 1)))
            {
                writer.WriteSamples(parts[i], 0, parts[i].Length);
            }
            // Without overwrite, Move throws if the name already exists, so each caller number can
            // be used only once per Phone.
            File.Move(temporary, Path.Combine(Calls, name));
        }
    }

    public string Events(string caller)
    {
        string path = Path.Combine(Calls, caller + ".events.txt");
        if (!File.Exists(path)) return "";
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    public async Task<string> WaitForEvent(string caller, string text, int seconds = 60)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(100))
        {
            if (Events(caller).Contains(text)) return Events(caller);
        }
        throw new TimeoutException("No event '" + text + "' in:\n" + Events(caller) + "\n" + Log);
    }

    /// <summary>Waits for the call to end, then reads back what the caller heard: one line per utterance.</summary>
    public async Task<string[]> Heard(string caller, int seconds = 60)
    {
        await WaitForEvent(caller, "call ended", seconds);
        // The pause leaves time after the event for the out.wav to be finished before it is read.
        await Task.Delay(1000);
        var samples = ToneCode.ReadWav(Path.Combine(Calls, caller + ".out.wav"), out int sampleRate);
        // When nothing was heard, this gives a single empty string.
        return ToneCode.Decode(samples, sampleRate).Split('\n');
    }

    /// <summary>The call log that the program saved in its data folder last, once the call has ended.</summary>
    public async Task<string> CallLog()
    {
        string folder = Path.Combine(DataPath, "calllogs");
        for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; await Task.Delay(100))
        {
            // Only files written since this program started are considered, and the last one by
            // name is returned.
            var saved = Directory.Exists(folder) ? Directory.GetFiles(folder).Where(file => File.GetLastWriteTime(file) >= started).Order().ToArray() : [];
            if (saved.Length > 0) return File.ReadAllText(saved[^1]);
        }
        throw new TimeoutException("No call log saved since the program started\n" + Log);
    }

    public void Dispose()
    {
        Program?.Dispose();
    }
}
