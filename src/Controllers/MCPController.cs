/*
 * Connects to an MCP server over HTTP, keeps the last tool list it fetched, turns that list into
 * JSON for the model and passes tool calls on to the server. InitializeAsync has to run first,
 * then UpdateMCPTools. Each step logs its failure instead of throwing. After a failed connection,
 * client stays null, the tool list stays empty and serializes as "[]", and tool calls log an error
 * and return an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

/// <summary>A client of the user's MCP server: its tools, offered to the realtime model, and calls to them.</summary>
public class MCPController
{
    private readonly string url;
    private McpClient client;
    private IList<McpClientTool> tools = new List<McpClientTool>();

    public MCPController(string openAIKey, string url)
    {
        this.url = url;
    }

    public async Task InitializeAsync()
    {
        try
        {
            client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(url) }));
            Logging.Log("Connected to MCP server " + url, LogType.System);
        }
        catch (Exception ex)
        {
            Logging.Log("MCP connection failed: " + ex.Message, LogType.Error);
        }
    }

    public async Task UpdateMCPTools()
    {
        try
        {
            tools = await client.ListToolsAsync();
            Logging.Log("MCP tools: " + string.Join(", ", tools.Select(tool => tool.Name)), LogType.System);
        }
        catch (Exception ex)
        {
            Logging.Log("Could not list the MCP tools: " + ex.Message, LogType.Error);
        }
    }

    /// <summary>The tools as a JSON array of {name, description, inputSchema}.</summary>
    public string GetListOfTools()
    {
        // inputSchema is each tool's JsonSchema element, written out as nested JSON rather than as
        // a string.
        return JsonSerializer.Serialize(tools.Select(tool => new { name = tool.Name, description = tool.Description, inputSchema = tool.JsonSchema }));
    }

    public async Task<string> CallToolAsync(string name, JsonElement arguments)
    {
        try
        {
            // arguments must be a JSON object, because EnumerateObject throws on any other kind
            // and the catch then yields an empty result. Each value is passed on as its
            // JsonElement, boxed to object.
            var parameters = arguments.EnumerateObject().ToDictionary(property => property.Name, property => (object)property.Value);
            var result = await client.CallToolAsync(name, parameters);
            // Only text blocks are kept, joined by newlines. Images and other block kinds are
            // dropped, and a result with no text block gives an empty string.
            return string.Join("\n", result.Content.OfType<TextContentBlock>().Select(block => block.Text));
        }
        catch (Exception ex)
        {
            Logging.Log("MCP tool call failed: " + ex.Message, LogType.Error);
        }
        return "";
    }
}
