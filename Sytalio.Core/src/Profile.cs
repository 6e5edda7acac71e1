namespace Sytalio.Core;

public sealed class Profile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Link { get; set; } = "";
    public RoutingMode Mode { get; set; }
    public bool AllowLan { get; set; }
    public List<string> Domains { get; set; } = [];
    public List<string> Applications { get; set; } = [];
    public List<Preset> Presets { get; set; } = [];
    /// <summary>
    /// Only a key sync clears it, so a key imported by hand can always connect.
    /// </summary>
    public bool Available { get; set; } = true;
    public string KeyStatus { get; set; } = "";
    /// <summary>
    /// The store's key id; null for a key imported by hand.
    /// </summary>
    public long? ServerKeyId { get; set; }
    public string LocationCode { get; set; } = "";
    public string LocationName { get; set; } = "";
    /// <summary>
    /// The account whose key this is; empty for a key imported by hand.
    /// </summary>
    public string Owner { get; set; } = "";

    /// <summary>
    /// The copy keeps the key and gets a new id and its own rule lists and presets, so editing one
    /// profile never changes the other. The suffix is added within the 80-character name limit.
    /// </summary>
    public Profile Duplicate()
    {
        const string suffix = " (копия)";
        var copy = (Profile)MemberwiseClone();
        copy.Id = Guid.NewGuid();
        copy.Name = Name[..Math.Min(Name.Length, 80 - suffix.Length)] + suffix;
        copy.Domains = [.. Domains];
        copy.Applications = [.. Applications];
        copy.Presets = Presets.Select(x => x.Copy()).ToList();
        return copy;
    }
}
