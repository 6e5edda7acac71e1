namespace Sytalio.Core;

/// <summary>
/// Everything the app keeps between runs; the Windows store writes it as JSON and reads it back.
/// </summary>
public sealed class ClientSettings
{
    public List<Profile> Profiles { get; set; } = [];
    public DesktopLogin? Login { get; set; }
    public List<Preset> InstalledPresets { get; set; } = [];
    public bool MinimizeToTray { get; set; }
    /// <summary>
    /// The selected profile's Id.
    /// </summary>
    public Guid? SelectedProfile { get; set; }
}
