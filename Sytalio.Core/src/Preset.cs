using System.Net;
using System.Text.RegularExpressions;

namespace Sytalio.Core;

/// <summary>
/// A named set of sites, programs and networks that can be added to a profile's rules.
/// </summary>
public sealed class Preset
{
    public string Slug { get; set; } = "";
    public int Revision { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Domains { get; set; } = [];
    public List<string> Applications { get; set; } = [];
    public List<string> Networks { get; set; } = [];
    public bool Owned { get; set; }

    public Preset Copy()
    {
        var copy = (Preset)MemberwiseClone();
        copy.Domains = [.. Domains];
        copy.Applications = [.. Applications];
        copy.Networks = [.. Networks];
        return copy;
    }

    /// <summary>
    /// The slug is lowercase latin letters, digits and inner hyphens; the revision starts at 1.
    /// Every rule must pass the same check the profile editor applies.
    /// </summary>
    public void Validate()
    {
        if (Slug == null || !Regex.IsMatch(Slug, "^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$") || Revision < 1 ||
            string.IsNullOrWhiteSpace(Name) || Name.Length > 80 || Name.Any(char.IsControl) ||
            Description == null || Description.Length > 1000 || Domains == null || Applications == null || Networks == null)
            throw new ArgumentException("Некорректный пресет.");
        foreach (var domain in Domains) Rules.Domain(domain);
        foreach (var application in Applications) Rules.Application(application);
        foreach (var network in Networks) Cidr(network);
    }

    /// <summary>
    /// An IPv4 or IPv6 network with its prefix length, for example 10.0.0.0/8. Host bits are
    /// cleared and IPv6 comes back in its compressed lowercase form.
    /// </summary>
    public static string Cidr(string input)
    {
        if (!IPNetwork.TryParse(input.Trim(), out var network))
            throw new ArgumentException("Укажите сеть в виде 10.0.0.0/8 или 2001:db8::/32.");
        return network.ToString();
    }

    /// <summary>
    /// The app's own starter presets, offered in every profile before anything is installed from
    /// the store.
    /// </summary>
    public static List<Preset> BuiltIns() =>
    [
        new()
        {
            Slug = "everyday", Revision = 1, Name = "Каждый день",
            Description = "Видео и соцсети: YouTube и Instagram.",
            Domains = ["youtube.com", "googlevideo.com", "ytimg.com", "youtu.be", "instagram.com", "cdninstagram.com"]
        },
        new()
        {
            Slug = "messengers", Revision = 1, Name = "Мессенджеры",
            Description = "Discord и Telegram: сайты, программы и сети серверов Telegram.",
            Domains = ["discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discord.media", "telegram.org", "t.me"],
            Applications = ["Discord.exe", "Telegram.exe"],
            Networks = ["91.108.4.0/22", "91.108.56.0/22", "149.154.160.0/20", "2001:b28:f23d::/48"]
        },
        new()
        {
            Slug = "ai", Revision = 1, Name = "ИИ-сервисы",
            Description = "ChatGPT, Claude и Gemini.",
            Domains = ["openai.com", "chatgpt.com", "oaistatic.com", "claude.ai", "anthropic.com", "gemini.google.com"]
        }
    ];
}
