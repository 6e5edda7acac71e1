namespace Sytalio.Core;

/// <summary>
/// Turns the account's keys from the store into its profiles. Several profiles may share one key,
/// each with its own rules.
/// </summary>
public static class KeySync
{
    /// <summary>
    /// Profiles are updated in place, so the same objects stay and the user's name, mode and rules
    /// are kept. A new key first adopts a profile imported by hand with the same link, else gets a
    /// new profile named after it. The owner's profiles whose key is gone are removed; other
    /// accounts' profiles are left alone.
    /// </summary>
    public static void Apply(ClientSettings settings, string owner, IReadOnlyList<RemoteKey> keys)
    {
        settings.Profiles.RemoveAll(x => x.Owner == owner && !keys.Any(key => key.Id == x.ServerKeyId));
        foreach (var key in keys)
        {
            var profiles = settings.Profiles.Where(x => x.Owner == owner && x.ServerKeyId == key.Id).ToList();
            if (profiles.Count == 0)
            {
                var profile = settings.Profiles.FirstOrDefault(x => x.Owner.Length == 0 && key.Link.Length > 0 && x.Link == key.Link);
                if (profile == null) settings.Profiles.Add(profile = new Profile { Name = key.Name });
                profile.Owner = owner;
                profile.ServerKeyId = key.Id;
                profiles.Add(profile);
            }
            foreach (var profile in profiles)
            {
                profile.Link = key.Link;
                profile.KeyStatus = key.Status;
                profile.Available = key.Active;
                profile.LocationCode = key.LocationCode;
                profile.LocationName = key.LocationName;
            }
        }
    }

    /// <summary>
    /// The owner's profiles and those imported by hand, in settings order, as a new list.
    /// </summary>
    public static List<Profile> Visible(ClientSettings settings, string owner) =>
        settings.Profiles.Where(x => x.Owner == owner || x.Owner.Length == 0).ToList();
}
