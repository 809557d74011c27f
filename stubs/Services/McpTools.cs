// Stands in for an MCP server the realtime program lists tools from and calls (ModelContextProtocol,
// streamable HTTP at /mcp): two tools whose results are computed from their (string) arguments.
using System.ComponentModel;
using System.Globalization;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace StandIns;

[McpServerToolType]
internal sealed class McpTools
{
    [McpServerTool(Name = "reverse_text"), Description("Kehrt einen Text um (reverses a text).")]
    public static string ReverseText([Description("Der Text")] string text)
    {
        Services.Log($"MCP reverse_text({text})");
        return new string((text ?? "").Reverse().ToArray());
    }

    [McpServerTool(Name = "add_numbers"), Description("Addiert zwei Zahlen (adds two numbers).")]
    public static string AddNumbers([Description("Die erste Zahl")] string a, [Description("Die zweite Zahl")] string b)
    {
        Services.Log($"MCP add_numbers({a}, {b})");
        const NumberStyles style = NumberStyles.Float;
        if (!double.TryParse(a, style, CultureInfo.InvariantCulture, out double x) || !double.TryParse(b, style, CultureInfo.InvariantCulture, out double y))
            throw new McpException($"add_numbers needs two numbers, got '{a}' and '{b}'");
        return (x + y).ToString(CultureInfo.InvariantCulture);
    }
}
