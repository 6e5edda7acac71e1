/*
 * Describes one access key from the store, read from snake-case JSON by DesktopApi.Keys, which
 * calls Validate on each key. Bad ids, names, statuses or location fields make the whole list
 * fail. A link that VlessLink.Parse rejects only disables that one key.
 */
namespace Sytalio.Core;

public sealed class RemoteKey
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Link { get; set; } = "";
    public string Status { get; set; } = "";
    public string LocationCode { get; set; } = "";
    public string LocationName { get; set; } = "";
    public bool Active { get; set; }

    public void Validate()
    {
        // Each text field can still be null, since JSON null overrides the "" defaults. Limits: Id
        // above zero; Name not blank and at most 80 characters; Link at most 8192; Status 120;
        // LocationCode 80; LocationName 120. None but Link may contain control characters.
        if (Id <= 0 || string.IsNullOrWhiteSpace(Name) || Name.Length > 80 ||
            Name.Any(char.IsControl) || Link == null || Link.Length > 8192 ||
            Status == null || Status.Length > 120 ||
            Status.Any(char.IsControl) || LocationCode == null || LocationCode.Length > 80 ||
            LocationCode.Any(char.IsControl) || LocationName == null || LocationName.Length > 120 ||
            LocationName.Any(char.IsControl))
            throw new ArgumentException("Не удалось прочитать список ключей.");
        if (Link.Length > 0)
        {
            // Only ArgumentException is caught; any other parse failure propagates to the caller.
            try { VlessLink.Parse(Link); }
            catch (ArgumentException)
            {
                Link = "";
                Active = false;
                Status = "Этот ключ пока недоступен для приложения";
            }
        }
        // A key with an empty link, whether received that way or cleared above, is never active.
        if (Link.Length == 0) Active = false;
    }
}
