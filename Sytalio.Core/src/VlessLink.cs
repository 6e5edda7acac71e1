using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Sytalio.Core;

public sealed record VlessLink(
    string Host, int Port, Guid Uuid, string Name,
    Dictionary<string, string> Parameters) {
  public static VlessLink Parse(string text) {
    // Input over 16384 characters is rejected before any URI parsing.
    if (text.Length > 16 * 1024 || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "vless")
      throw new ArgumentException("Вставьте VLESS-ссылку из бота (vless://…).");
    // The user-info part must unescape to a GUID other than Guid.Empty.
    if (!Guid.TryParse(Uri.UnescapeDataString(uri.UserInfo), out var uuid) || uuid == Guid.Empty)
      throw new ArgumentException("В ключе указан неверный идентификатор пользователя.");
    if (uri.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(uri.Host))
      throw new ArgumentException("В ключе отсутствуют адрес сервера или порт.");
    var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
      var kv = part.Split('=', 2);
      var key = Uri.UnescapeDataString(kv[0]);
      // Keys compare case-insensitively, so type=ws&TYPE=grpc is a duplicate and is rejected; a
      // part without '=' stores an empty value, and '+' becomes a space only in values.
      if (!parameters.TryAdd(key, kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace("+", " ")) : ""))
        throw new ArgumentException("В ключе повторяются параметры подключения.");
    }
    string Param(string k, string fallback = "") =>
      parameters.GetValueOrDefault(k, fallback);
    var transport = Param("type", "tcp");
    if (transport is not ("tcp" or "ws" or "grpc"))
      throw new ArgumentException("Поддерживаются TCP, WebSocket и gRPC.");
    var security = Param("security", "none");
    if (security is not ("none" or "tls" or "reality"))
      throw new ArgumentException("Неподдерживаемая защита подключения.");
    if (Param("encryption", "none") != "none")
      throw new ArgumentException("Этот вариант шифрования VLESS не поддерживается.");
    if (Param("headerType", "none") is not ("" or "none"))
      throw new ArgumentException("TCP HTTP-камуфляж не поддерживается. Получите обычный VLESS-ключ.");
    // flow may only be empty or xtls-rprx-vision, and when set the next check demands TCP with TLS
    // or REALITY.
    if (Param("flow", "") is not ("" or "xtls-rprx-vision"))
      throw new ArgumentException("Неподдерживаемый flow VLESS.");
    if (Param("flow", "") != "" && (transport != "tcp" || security == "none"))
      throw new ArgumentException("Vision требует TCP и TLS/REALITY.");
    if (security == "reality") {
      if (transport != "tcp" || string.IsNullOrWhiteSpace(Param("sni")))
        throw new ArgumentException("REALITY требует TCP и SNI.");
      // The public key must be exactly 43 base64url characters; the short ID must be 0 to 16 hex
      // digits in pairs, so 'ab12' passes and 'abc' fails.
      if (!Regex.IsMatch(Param("pbk"), "^[A-Za-z0-9_-]{43}$"))
        throw new ArgumentException("В ключе неверный публичный ключ REALITY.");
      if (!Regex.IsMatch(Param("sid"), "^(?:[0-9a-fA-F]{2}){0,8}$"))
        throw new ArgumentException("В ключе неверный short ID REALITY.");
    }
    var allowInsecure = Param("allowInsecure");
    if (allowInsecure is "1" or "true")
      throw new ArgumentException("Ключ отключает проверку TLS. Получите ключ с корректным сертификатом.");
    var name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
    // Brackets around an IPv6 literal are trimmed from the host, and an empty fragment gets the
    // default display name.
    return new(uri.IdnHost.Trim('[', ']'), uri.Port, uuid,
      name.Length == 0 ? "Мой VPN" : name, parameters);
  }

  public JsonObject Outbound() {
    var outbound = new JsonObject { ["type"]="vless", ["tag"]="vpn", ["server"]=Host, ["server_port"]=Port,
      ["uuid"]=Uuid.ToString(), ["domain_resolver"]="direct-dns" };
    if (Param("flow") != "") outbound["flow"] = Param("flow");
    var security = Param("security", "none");
    if (security != "none") {
      // The TLS server name falls back to Host when sni is absent.
      var tls = new JsonObject { ["enabled"] = true, ["server_name"] = Param("sni", Host) };
      // alpn 'h2,http/1.1' becomes the array ["h2","http/1.1"].
      if (Param("alpn") != "") tls["alpn"] = new JsonArray(Param("alpn").Split(',').Select(x => JsonValue.Create(x)!).ToArray());
      // REALITY adds a uTLS fingerprint, chrome when fp is missing, plus the key and short ID
      // validated in Parse.
      if (security == "reality")
        tls["utls"] = new JsonObject { ["enabled"]=true, ["fingerprint"]=Param("fp","chrome") };
      if (security == "reality")
        tls["reality"] = new JsonObject { ["enabled"]=true, ["public_key"]=Param("pbk"), ["short_id"]=Param("sid") };
      outbound["tls"] = tls;
    }
    // Only ws and grpc produce a transport object, and plain tcp leaves it out. The WebSocket path
    // defaults to / and its Host header defaults to the server host.
    if (Param("type", "tcp") == "ws")
      outbound["transport"] = new JsonObject { ["type"]="ws", ["path"]=Param("path","/"),
        ["headers"]=new JsonObject { ["Host"]=Param("host", Host) } };
    if (Param("type", "tcp") == "grpc")
      outbound["transport"] = new JsonObject { ["type"]="grpc", ["service_name"]=Param("serviceName") };
    return outbound;
  }
  private string Param(string key, string fallback = "") => Parameters.GetValueOrDefault(key, fallback);
}
