using SimpleJSON;

namespace ai_phone_service.Sip;

/// <summary>
/// Configuration of the extension state check used before an attended
/// transfer (see <see cref="ExtensionStateChecker"/>).
///
/// Keys, searched in config.json first and then in the user's config
/// (key names are case sensitive):
///
/// - useExtensionStateCheck (Config): global feature switch, default false
/// - disableExtensionStateCheck (user): per user opt out, default false
/// - extensionStateTimeoutMs (user): wait time for the NOTIFY in ms,
///   default 1000, clamped to 200..3000
/// - unreachableExtensionStates (user): states that abort the transfer,
///   JSON array ["Ringing", "Busy"] or comma separated "Ringing,Busy".
///   Default empty: the check only reports the state but never
///   aborts. Values: "Unknown", "Available", "Ringing", "Busy".
///
/// A configured list is authoritative, others are not added to it.
/// </summary>
public static class ExtensionStateSettings
{
    private const int DefaultTimeoutMs = 1000;
    private const int MinTimeoutMs = 200;
    private const int MaxTimeoutMs = 3000;

    /// <summary>Global switch AND no per user switch set to true.</summary>
    public static bool IsEnabled(User user) =>
        Config.useExtensionStateCheck && !user.GetConfigBool("disableExtensionStateCheck");

    public static TimeSpan GetTimeout(User user)
    {
        var raw = GetRawValue(user, "extensionStateTimeoutMs", out _)?.Trim();
        var ms = int.TryParse(raw, out var value) ? value : DefaultTimeoutMs;
        return TimeSpan.FromMilliseconds(Math.Clamp(ms, MinTimeoutMs, MaxTimeoutMs));
    }

    /// <summary>
    /// States that make the transfer abort. Config overrides the user
    /// data. Unparseable values are logged and ignored.
    /// </summary>
    public static HashSet<ExtensionState> GetUnreachableStates(User user)
    {
        var result = new HashSet<ExtensionState>();
        var raw = GetRawValue(user, "unreachableExtensionStates", out var array);
        var values = new List<string>();
        if (array != null)
        {
            for (var n = 0; n < array.Count; n++) values.Add(array[n]?.Value ?? "");
        }
        else
        {
            values.AddRange(raw.Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries));
        }

        foreach (var value in values.Select(e => e.Trim()).Where(e => e.Length > 0))
        {
            // "Unknown" also parses through Enum.TryParse, reject it explicitly
            if (System.Enum.TryParse<ExtensionState>(value, true, out var state) &&
                System.Enum.IsDefined(typeof(ExtensionState), state) && !int.TryParse(value, out _))
            {
                if (state == ExtensionState.Unknown)
                    Logging.Log("unreachableExtensionStates: 'Unknown' is ignored, transfer continues when the state is unknown", LogType.Error);
                else
                    result.Add(state);
            }
            else
                Logging.Log($"unreachableExtensionStates: unknown value '{value}' ignored", LogType.Error);
        }
        return result;
    }

    /// <summary>
    /// Reads a value from config.json first, then from the user's config.
    /// Returns the raw string or fills <paramref name="array"/> for JSON
    /// arrays.
    /// </summary>
    internal static string GetRawValue(User user, string key, out JSONArray? array)
    {
        array = null;
        JSONNode? node = null;
        try
        {
            var configPath = Path.Combine(Tools.applicationInstallPath, "config.json");
            if (File.Exists(configPath))
                node = JSONNode.Parse(File.ReadAllText(configPath))?[key];
        }
        catch (Exception ex)
        {
            Logging.Log($"Could not read '{key}' from config.json: {ex.Message}", LogType.Error);
        }
        try
        {
            if (!HasValue(node)) node = user.config?[key];
            if (node is JSONArray arr)
            {
                array = arr;
                return "";
            }
            return HasValue(node) ? (node!.Value ?? "") : "";
        }
        catch (Exception ex)
        {
            Logging.Log($"Could not read '{key}' from user data: {ex.Message}", LogType.Error);
            return "";
        }
    }

    private static bool HasValue(JSONNode? node) => node != null && (node is JSONArray || !string.IsNullOrWhiteSpace(node.Value));
}
