namespace Sytalio.Core;

/// <summary>
/// A sign-in kept by the app: the store's access token, the account it belongs to and the moment
/// the client stops trusting it.
/// </summary>
public sealed class DesktopLogin
{
    public string Token { get; set; } = "";
    public string Account { get; set; } = "";
    public string Owner { get; set; } = "";
    public bool KeyAccess { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
