/// <summary>
/// A static class whose single constant holds the service name string.
/// </summary>
public static class AccessToken
{
    public const string SERVICE_NAME = "AI-Phone";
}
