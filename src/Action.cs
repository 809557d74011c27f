/// <summary>
/// Names four action kinds: recognized user text, bot text, call transfers, MCP calls.
/// </summary>
public enum Action
{
    UserRecognizedText,
    BotResponseText,
    TransferCall,
    MCPCall,
}
