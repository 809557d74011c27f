// Stands in for the language model behind OpenAI chat/realtime, Flowise and n8n: one answer rule,
// computed from the caller's last words (and the tools offered), shared by every service that answers.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns;

/// <summary>An answer: either words (Text) or a call of the tool Tool with the arguments Args.</summary>
internal sealed record Reply(string Text, string Tool = null, JsonObject Args = null);

internal static class Assistant
{
    static readonly string[] ProgramTools = { "call", "send_email", "get_number_of_person_you_are_speaking_with" };
    static readonly Regex MessageFor = new(@"nachricht an\s+([^\s:]+)\s*:\s*(.+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>The answer to the user text t; tools is the list offered to the model (null: none).</summary>
    public static Reply Answer(string t, JsonArray tools = null)
    {
        t = (t ?? "").Trim();
        bool Offered(string name) => tools?.Any(x => (string)x?["name"] == name) == true;

        // 1. a request to connect: the target is the last word
        if (t.Contains("verbinde", StringComparison.OrdinalIgnoreCase))
        {
            string last = t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
            string target = last.Trim(last.Where(char.IsPunctuation).ToArray());
            return Offered("call")
                ? new Reply(null, "call", new JsonObject { ["number"] = target })
                : new Reply($"Ich verbinde Sie mit {target}. [{target}]");
        }

        // 2. a message for an address
        var m = MessageFor.Match(t);
        if (m.Success)
        {
            string address = m.Groups[1].Value, message = m.Groups[2].Value.Trim();
            return Offered("send_email")
                ? new Reply(null, "send_email", new JsonObject { ["email"] = address, ["message"] = message })
                : new Reply($"Ich leite Ihre Nachricht weiter. {{{message}}}[{address}]");
        }

        // 3. an offered (MCP) tool named in the text: the words after its name are its arguments
        foreach (var tool in tools ?? new JsonArray())
        {
            string name = (string)tool?["name"];
            if (string.IsNullOrEmpty(name) || ProgramTools.Contains(name)) continue;
            var hit = Regex.Match(t, $@"(?<!\w){Regex.Escape(name)}(?!\w)", RegexOptions.IgnoreCase);
            if (!hit.Success) continue;
            string rest = t[(hit.Index + hit.Length)..].Trim();
            var names = (tool["parameters"]?["properties"] as JsonObject)?.Select(p => p.Key).ToList() ?? new();
            var args = new JsonObject();
            for (int i = 0; i < names.Count; i++)
            {
                string[] parts = i == names.Count - 1 ? new[] { rest } : rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                args[names[i]] = parts.FirstOrDefault() ?? "";
                rest = parts.Length > 1 ? parts[1].Trim() : "";
            }
            return new Reply(null, name, args);
        }

        // 4. anything else
        return new Reply($"Sie sagten: {t}");
    }

    /// <summary>The answer to a tool result sent back.</summary>
    public static Reply ToolResult(string output) => new($"Ergebnis: {output}");
}
