/// <summary>A dialog message with the role "System", "User" or "Assistant".</summary>
public class Message
{
    public string Role { get; set; }
    public string Content { get; set; }

    public Message(string role, string content)
    {
        Role = role;
        Content = content;
    }
}
