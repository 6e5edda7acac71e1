/*
 * Validates and normalizes user-entered routing targets. Domain turns a host name or an HTTP(S)
 * link into a lowercase ASCII domain. Application accepts either an absolute .exe path or a bare
 * .exe process name. Both report rejection by throwing ArgumentException with a user-facing
 * message.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Sytalio.Core;

public static class Rules {
  public static string Domain(string input) {
    var value = input.Trim().ToLowerInvariant();
    // A value containing :// must be an absolute http or https URL; only its host is kept, in IDN
    // ASCII form, so the path and port are dropped.
    if (value.Contains("://")) {
      if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        throw new ArgumentException("Добавьте домен или ссылку HTTP/HTTPS.");
      value = uri.IdnHost;
    }
    value = value.TrimEnd('.');
    // A wildcard or leading dot is stripped, so '*.YouTube.com.' ends as 'youtube.com'; subdomains
    // are covered by the bare domain, as the error message states.
    if (value.StartsWith("*.")) value = value[2..];
    if (value.StartsWith('.')) value = value[1..];
    try {
      value = new IdnMapping().GetAscii(value);
    } catch (ArgumentException) {
      throw new ArgumentException("Неверное имя сайта.");
    }
    // Rejects names over 253 characters, IP literals, single labels such as 'localhost', and any
    // label that is not 1–63 letters, digits or inner hyphens.
    if (value.Length > 253 || IPAddress.TryParse(value, out _) || !value.Contains('.') ||
        !value.Split('.').All(x => Regex.IsMatch(x, "^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$")))
      throw new ArgumentException("Укажите домен, например youtube.com. Поддомены включаются автоматически.");
    return value;
  }

  public static string Application(string input) {
    var value = input.Trim().Trim('"');
    if (value.Length > 1024 || value.Any(char.IsControl) || !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
      throw new ArgumentException("Выберите .exe или введите имя процесса, например Discord.exe.");
    // A slash or backslash means a path, which must be absolute and is returned normalized;
    // otherwise the value is treated as a bare process name.
    if (value.Contains('\\') || value.Contains('/')) {
      if (!Path.IsPathFullyQualified(value)) throw new ArgumentException("Укажите полный путь к .exe.");
      return Path.GetFullPath(value);
    }
    if (value.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) >= 0) throw new ArgumentException("Неверное имя программы.");
    return value;
  }
}
