using ai_phone_service.Sip;
using SIPSorcery.Net;
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Routes a caller to a target extension or number based on the caller's number.
///
/// Rules come from the extension setting "callerRouting", either as a JSON array (entries with
/// "caller" and "target", or plain "caller ; target" lines) or as plain text with one rule per
/// line (empty lines and '#' comments are ignored).
///
/// Rule grammar:
///   <caller pattern> [separator] <target extension or direct number>
/// Caller patterns accept wildcards at the start, middle and end. Call numbers are normalized
/// before matching: common number dividers such as blanks, dashes, slashes and parentheses are
/// removed, and both call-number formats are supported: leading 0 is converted to "+<countryCode>"
/// (default country code is Germany "+49", setting callerRoutingCountryCode,
/// digits only), a leading "00" is converted to "+" and a leading "+" is kept as is. National and
/// international versions of the same number therefore normalize to the identical string and always
/// match. Without a wildcard the caller number must match completely. Of all matching rules an exact
/// rule wins, otherwise the one with the most fixed characters, independent of the line order.
/// On ties earlier lines win. A target must be dialable: besides digits only technical forwards
/// (+, *, #, e.g. +442079460958 or *43) are accepted.
/// </summary>
public sealed record CallerRoute(string Pattern, string NormalizedPattern, string Target, int Index)
{
    /// <summary>
    /// Exact rules (without wildcard) are always preferred over wildcard rules of every
    /// FixedChar count.
    /// </summary>
    public bool IsExact
    {
        get
        {
            return !NormalizedPattern.Contains('*');
        }
    }

    /// <summary>
    /// Number of fixed (non wildcard) characters of the normalized pattern. The match with
    /// the most fixed characters wins (more specific rule).
    /// </summary>
    public int FixedChars
    {
        get
        {
            // '+' counts as a fixed character: "+4930*" has 5, and "*" has 0.
            return NormalizedPattern.Count(c => c != '*');
        }
    }

}



public static class CallerRouting
{
    private const string SettingKey = "callerRouting";
    private const string CountryCodeKey = "callerRoutingCountryCode";
    private const string DefaultCountryCode = "49"; // Germany - local numbers 030557NNNN are stored as +4930557NNNN

    /// <summary>
    /// Checks the caller of a call against the caller routing rules. Returns the best matching
    /// rule or null if the caller is unknown (no rule) or no rules are configured.
    /// </summary>
    public static CallerRoute FindRoute(User user, string caller, string logId = "")
    {
        try
        {
            // Rules are read from the settings on every call, so a change applies to the next
            // call.
            List<CallerRoute> routes = LoadRoutes(user, logId);
            if (routes.Count == 0)
                return null;

            string countryCode = GetCountryCode(user);
            // A caller that is empty, contains '*' or has non-digits normalizes to "", and
            // FindBestMatch then returns null.
            string normalizedCaller = NormalizeCaller(caller, countryCode);
            CallerRoute match = FindBestMatch(routes, normalizedCaller);

            if (match == null)
                Log($"CallerRouting: caller '{caller}' (normalized '{normalizedCaller}') not in list ({routes.Count} entries)", logId, LogType.System);
            else
                Log($"CallerRouting: caller '{caller}' (normalized '{normalizedCaller}') matches '{match.Pattern}' -> {match.Target}", logId, LogType.System);

            return match;
        }
        catch (Exception exception)
        {
            // Routing is optional - never break a normal call because of it.
            Log("CallerRouting error, call continues normally: " + exception.Message, logId, LogType.Error);
            return null;
        }
    }

    /// <summary>
    /// Picks the best matching rule: exact rules beat wildcard rules, then the rule with the
    /// most fixed characters wins, independent of the line order, on ties
    /// earlier lines win.
    /// </summary>
    internal static CallerRoute FindBestMatch(List<CallerRoute> routes, string normalizedCaller)
    {
        if (string.IsNullOrEmpty(normalizedCaller))
            return null;

        return routes
            .Where(r => Matches(r.NormalizedPattern, normalizedCaller))
            .OrderByDescending(r => r.IsExact)
            .ThenByDescending(r => r.FixedChars)
            .ThenBy(r => r.Index)
            .FirstOrDefault();
    }

    /// <summary>
    /// Checks a number pattern against a normalized number. Both use the same international
    /// format (blanks/dashes/slashes/parentheses removed, leading 0 -> "+<country>", leading
    /// "00" -> "+") and wildcards ("*") may appear at the start, middle and end.
    /// </summary>
    internal static bool Matches(string normalizedPattern, string normalizedCaller)
    {
        // Each piece between wildcards is escaped, so '+' is literal, and ".*" may match nothing.
        // Example: "+4930*99" becomes ^\+4930.*99$. "+49*" also matches "+49". A lone "*" matches
        // any caller with FixedChars 0, so it ranks last.
        string regex = "^" + string.Join(".*", normalizedPattern.Split('*').Select(Regex.Escape)) + "$";
        return Regex.IsMatch(normalizedCaller, regex);
    }

    internal static List<CallerRoute> LoadRoutes(User user, string logId = "")
    {
        List<CallerRoute> routes = new List<CallerRoute>();
        string routingText = ExtensionStateSettings.GetRawValue(user, SettingKey, out JSONArray lines);
        string countryCode = GetCountryCode(user);

        // --- SOURCE LINES -------------------------------------------------------
        // The setting is either a JSON array or plain text. Each line is one rule
        // "caller ; target"; empty lines and lines starting with '#' are ignored.
        List<(string caller, string target, string name)> rawLines = new List<(string, string, string)>();

        if (lines != null)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                JSONNode entry = lines[i];
                if (entry == null)
                    continue;

                string caller = entry["caller"]?.Value ?? "";
                string target = entry["target"]?.Value ?? "";

                // An entry is only read as a "caller ; target" string when both fields are blank.
                // An object with just one field goes to the else branch and is rejected later by
                // normalization.
                if (string.IsNullOrWhiteSpace(caller) && string.IsNullOrWhiteSpace(target))
                {
                    // Entry given as a plain "caller ; target" line.
                    string line = entry.Value ?? "";
                    if (TrySplitLine(line, out caller, out target))
                        rawLines.Add((caller, target, line));
                    else if (!String.IsNullOrWhiteSpace(line))
                        Log($"CallerRouting: entry #{i + 1} '{line}' ignored (expected \"caller ; target\")", logId, LogType.Error);
                    else
                        Log($"CallerRouting: entry #{i + 1} ignored (expected caller and target)", logId, LogType.Error);
                }
                else
                {
                    // Entry given as an object with caller and target.
                    rawLines.Add((caller, target, "#" + (i + 1)));
                }
            }
        }
        else
        {
            // Plain text: one rule per line, rules may also be separated by ','.
            string normalized = routingText.Replace("\\r\\n", "\n").Replace("\\n", "\n");
            // Splitting on ',' as well means a rule can never contain a comma. Empty pieces are
            // dropped.
            foreach (var raw in normalized.Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;

                if (TrySplitLine(line, out string caller, out string target))
                    rawLines.Add((caller, target, line));
                else
                    Log("CallerRouting: line '" + line + "' ignored (expected \"caller ; target\")", logId, LogType.Error);
            }
        }

        // --- PATTERNS -----------------------------------------------------------
        // Both source lines are normalized the same way (NormalizeCaller) and
        // compared: no wildcard -> exact number (1 match), wildcards ('*') allowed
        // at all three positions (start, middle, end). On multiple matches the
        // exact pattern wins, otherwise the pattern with the most fixed characters.
        foreach ((string caller, string target, string name) in rawLines)
        {
            string pattern = NormalizePattern(caller, countryCode);
            string destination = NormalizeTarget(target);

            if (pattern.Length == 0 || destination.Length == 0)
            {
                Log($"CallerRouting: entry '{name}' ignored (invalid caller '{caller}' or target '{target}')", logId, LogType.Error);
                continue;
            }

            // Index counts only accepted rules, which keeps their relative line order for the
            // tie-break.
            routes.Add(new CallerRoute(caller.Trim(), pattern, destination, routes.Count));
        }

        return routes;
    }

    /// <summary>
    /// Splits a line into caller pattern and target. Format: two entries
    /// separated by ';' (or tab).
    /// </summary>
    private static bool TrySplitLine(string line, out string caller, out string target)
    {
        caller = target = "";
        // Only the first ';' or tab separates. Any further ';' stays in the target, which
        // NormalizeTarget then rejects. A separator in the first or last position fails the split.
        int index = line.IndexOfAny([';', '\t']);
        if (index <= 0 || index >= line.Length - 1)
            return false;

        caller = line.Substring(0, index).Trim();
        target = line[(index + 1)..].Trim();
        return caller.Length > 0 && target.Length > 0;
    }

    /// <summary>
    /// Normalizes a call number into a comparable international string.
    /// Common number dividers are removed first (blanks, dash, slash, parentheses, dot),
    /// then the call number is written in international format:
    ///  - leading 0 (national format, e.g. 030557NNNN) -> "+" + countryCode + rest
    ///  - leading "00" (international) -> "+" + rest
    ///  - leading "+" (international) -> kept as is
    /// Examples with countryCode 49: "030 557NNNN", "(030) 557-NNNN", "030557-NNNN" and
    /// "+4930557NNNN" all become "+4930557NNNN" and match one common pattern.
    /// </summary>
    internal static string NormalizeCaller(string raw, string countryCode)
    {
        string value = Compact(raw);
        if (value.Length == 0 || value.Contains('*'))
            return ""; // a call number must not contain wildcards

        if (!IsDigitsWithOptionalPlus(value))
            return "";

        return ToInternational(value, countryCode);
    }

	/// <summary>
	/// Normalizes a rule pattern (left side). Wildcard "*" may appear at the start, middle and
	/// end. non * characters must be digits (optional leading "+"), wildcards are preserved,
	/// consecutive wildcards are collapsed. Without any wildcard the pattern is an exact number.
	/// International and national formats of the same pattern normalize to the same string.
	/// </summary>
	internal static string NormalizePattern(string raw, string countryCode)
	{
		string value = Compact(raw);
		if (value.Length == 0)
			return "";

		string fixedChars = value.Replace("*", "");
		if (fixedChars.Length > 0 && !IsDigitsWithOptionalPlus(fixedChars))
			return "";

		// '+' is only allowed as the first character. "*+4930" passes the digit check on its fixed
		// characters but is rejected here.
		if (value.IndexOf('+') > 0)
			return "";

		// Collapsing "**" to "*" leaves FixedChars unchanged and only shortens the regex.
		value = Regex.Replace(value, @"\*+", "*");
		// A pattern starting with '*' is not converted, so its digits are compared against the
		// international form of the caller. For example "*5571234" matches "+49305571234". "0*"
		// becomes "+49*".
		return ToInternational(value, countryCode);
	}

	/// <summary>
	/// Normalizes a target. Accepts an extension or direct number made of digits, with "+"
	/// only at the start, and keeps technical forwards using "*" and "#".
	/// </summary>
	internal static string NormalizeTarget(string raw)
	{
		string value = Compact(raw);
		// At least one digit is required, so "*" or "#" alone is rejected. The target gets no
		// country-code conversion.
		if (value.Length == 0 || !value.Any(char.IsDigit))
			return "";

		if (value.IndexOf('+') > 0)
			return "";

		if (!value.All(c => char.IsDigit(c) || c == '+' || c == '*' || c == '#'))
			return "";

		return value;
	}

	/// <summary>
	/// Removes common call-number dividers without changing the digit order.
	/// This intentionally normalizes only values, while the raw configured pattern is kept for logs.
	/// </summary>
	private static string Compact(string raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
			return "";

		StringBuilder builder = new StringBuilder();
		string value = raw.Trim();
		for (int i = 0; i < value.Length; i++)
		{
			char c = value[i];
			// Dots are removed as well. Any other character is kept and later rejected by the
			// digit checks.
			if (char.IsWhiteSpace(c) || c == '(' || c == ')' || c == '-' || c == '.' || c == '/')
				continue;

			builder.Append(c);
		}

		return builder.ToString();
	}

    private static bool IsDigitsWithOptionalPlus(string value)
    {
        int offset = value.StartsWith('+') ? 1 : 0;
        // A lone "+" is rejected.
        if (value.Length <= offset)
            return false;

        for (int i = offset; i < value.Length; i++)
        {
            if (!char.IsAsciiDigit(value[i]))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Converts a normalized call number (digits only, optional leading "+") into
    /// the international format:
    ///  - leading "+" -> international, kept as is ("+442079460958", "+4930557NNNN")
    ///  - leading "00" -> international, leading "00" replaced by "+"
    ///  - leading "0" (national) -> national country code assumed:
    ///    "0" replaced with "+" + countryCode (default "49",
    ///    e.g. "030557NNNN" -> "+4930557NNNN")
    /// </summary>
    private static string ToInternational(string value, string countryCode)
    {
        if (value.StartsWith('+'))
            return value; // already international

        // This check must come before the single-'0' case, or "0044…" would become "+49044…".
        if (value.StartsWith("00"))
            return "+" + value[2..]; // international without '+'

        if (value.StartsWith('0'))
            return "+" + countryCode + value[1..]; // national call number

        // A number without a leading 0 or '+' is kept, so "123" only matches a pattern that is
        // also "123".
        return value; // local short number without national prefix
    }

    /// <summary>
    /// Country code assumed for national numbers (leading 0), configured as the
    /// extension setting "callerRoutingCountryCode".
    /// Digits only, an international "+" and "00" are optional.
    /// Empty or invalid values fall back to Germany (49).
    /// </summary>
    private static string GetCountryCode(User user)
    {
        // "+44", "0044" and "44" all give "44". Values longer than 4 digits or with non-digits
        // fall back to "49".
        string raw = ExtensionStateSettings.GetRawValue(user, CountryCodeKey, out _).Trim().TrimStart('+');
        if (raw.StartsWith("00"))
            raw = raw[2..];

        if (raw.Length > 0 && raw.Length <= 4 && raw.All(char.IsAsciiDigit))
            return raw;

        return DefaultCountryCode;
    }

    private static void Log(string message, string logId, LogType type)
    {
        if (string.IsNullOrWhiteSpace(logId))
            Logging.Log(message, type);
        else
            Logging.Log(message, logId, type);
    }
}



public sealed class LoadingAudioLoop
{
    private readonly Func<string, bool, Task> playAudio;
    private readonly string audioPath;
    private CancellationTokenSource cancellationTokenSource;
    private Task loopTask;

    public LoadingAudioLoop(Func<string, bool, Task> playAudio, string audioPath)
    {
        this.playAudio = playAudio ?? throw new ArgumentNullException(nameof(playAudio));
        this.audioPath = audioPath ?? throw new ArgumentNullException(nameof(audioPath));
    }

    public bool IsRunning => loopTask != null;

    public Task StartAsync()
    {
        // A second start while running is a no-op, so nested RunWhileAsync calls share one loop.
        if (loopTask != null)
            return Task.CompletedTask;

        cancellationTokenSource = new CancellationTokenSource();
        // LoopAsync runs synchronously until playAudio first yields, and the task is kept for
        // StopAsync to await.
        loopTask = LoopAsync(cancellationTokenSource.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (loopTask == null || cancellationTokenSource == null)
            return;

        // playAudio gets no token, so cancellation is only seen between plays and during the
        // delay. StopAsync therefore waits until the current playback ends.
        cancellationTokenSource.Cancel();

        try
        {
            await loopTask;
        }
        catch (TaskCanceledException)
        {
        }
        finally
        {
            // Resetting the fields lets the same instance start a new loop later.
            cancellationTokenSource.Dispose();
            cancellationTokenSource = null;
            loopTask = null;
        }
    }

    public Task RunWhileAsync(Func<Task> work)
    {
        if (work == null)
            throw new ArgumentNullException(nameof(work));

        return RunInternalAsync(async () =>
        {
            await work();
            return true;
        });
    }

    public Task<T> RunWhileAsync<T>(Func<Task<T>> work)
    {
        if (work == null)
            throw new ArgumentNullException(nameof(work));

        return RunInternalAsync(work);
    }

    private async Task<T> RunInternalAsync<T>(Func<Task<T>> work)
    {
        await StartAsync();

        try
        {
            return await work();
        }
        finally
        {
            // Runs even when work throws, so the loop always stops and the exception then
            // propagates.
            await StopAsync();
        }
    }

    private async Task LoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await playAudio(audioPath, false).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                // Other playback errors are only logged, and the loop retries after the 100 ms
                // pause.
                Logging.Log($"LoadingAudioLoop: Play('{audioPath}') failed: {exception.Message}", LogType.Error);

                if (token.IsCancellationRequested)
                    break;
            }

            if (token.IsCancellationRequested)
                break;

            try
            {
                // The delay observes the token, so a stop during the pause ends the loop at once.
                await Task.Delay(100, token).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }
}
