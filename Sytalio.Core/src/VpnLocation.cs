/*
 * A VPN location is a code plus a display name, and ToString shows the name. Validate rejects
 * blank values, control characters, and codes over 80 or names over 120 characters.
 */
namespace Sytalio.Core;

public sealed class VpnLocation {
  public string Code { get; set; } = "";
  public string Name { get; set; } = "";
  public override string ToString() => Name;
  public void Validate() {
    if (string.IsNullOrWhiteSpace(Code) || Code.Length > 80 || Code.Any(char.IsControl)
        || string.IsNullOrWhiteSpace(Name) || Name.Length > 120 || Name.Any(char.IsControl))
      throw new ArgumentException("Некорректная локация VPN.");
  }
}

public enum RoutingMode { AllTraffic, SelectedSites, AllExceptSelected }
