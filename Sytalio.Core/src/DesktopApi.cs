/*
 * Talks to the store's desktop HTTP API. Every call goes through Send, which uses one HttpClient
 * with redirects and cookies off, turns status codes into exceptions, caps the response size and
 * returns a cloned JSON root. LoginAsync runs a device-code sign-in with a PKCE verifier and
 * challenge, polls for a token, then reads the account through ReadLogin. The other calls send the
 * login's bearer token and check the echoed owner, item counts, duplicates and each item's
 * Validate before returning.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sytalio.Core;

public sealed class DesktopApi : IDisposable
{
    public const string Site = "https://vpn-store.example";
    private readonly HttpClient client;
    /// <summary>
    /// Snake-case naming applies to request bodies and to deserialised models alike, e.g.
    /// LocationCode maps to location_code.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public DesktopApi()
    {
        // A 3xx response is not followed; it reaches Send's body parsing and ends in one of its
        // errors.
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            // The SYTALIO_STORE environment variable, when set, replaces Site as the base for
            // every relative request path.
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("SYTALIO_STORE") ?? Site),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// 32 random bytes encoded as base64url without padding give a 43-character verifier.
    /// </summary>
    public static string Verifier() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// PKCE S256 challenge: base64url, without padding, of the SHA-256 of the verifier's ASCII
    /// bytes.
    /// </summary>
    public static string Challenge(string verifier) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// A null data sends a GET; otherwise a POST with a snake-case JSON body. path is relative to
    /// the client's base address.
    /// </summary>
    public async Task<JsonElement> Send(string path, object? data = null, string? token = null, CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post, path);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (data != null) request.Content = new StringContent(JsonSerializer.Serialize(data, Json), Encoding.UTF8, "application/json");
        // ResponseHeadersRead lets the status and Content-Length be checked before any body is
        // buffered.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Войдите в приложение заново.");
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("Подтвердите вход для загрузки ключей.");
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new InvalidOperationException("Слишком много запросов. Подождите и повторите вход.");
        // The keys list may be up to 20 MiB; every other endpoint is capped at 1 MiB.
        var maxBytes = path == "/api/desktop/keys" ? 20 * 1024 * 1024 : 1024 * 1024;
        // Content-Length may be absent or understated, so the read loop below enforces the same
        // cap.
        if (response.Content.Headers.ContentLength > maxBytes) throw new InvalidOperationException("Ответ сервера слишком большой.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancel);
        using var buffer = new MemoryStream();
        var block = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(block, cancel)) > 0)
        {
            // Checking before Write keeps the buffer at or below maxBytes.
            if (buffer.Length + read > maxBytes) throw new InvalidOperationException("Ответ сервера слишком большой.");
            buffer.Write(block, 0, read);
        }
        try
        {
            using var document = JsonDocument.Parse(buffer.ToArray());
            // Clone detaches the element from the document, which is disposed when this block
            // exits.
            var result = document.RootElement.Clone();
            // A 400 from the token endpoint is returned rather than thrown, because its body
            // carries the polling error codes LoginAsync reads. The JSON is parsed before this
            // check, so a non-JSON error body surfaces as a read failure.
            if (!response.IsSuccessStatusCode && !(path == "/api/desktop/token" && response.StatusCode == HttpStatusCode.BadRequest))
                throw new InvalidOperationException("Не удалось выполнить запрос. Обновите магазин и повторите попытку.");
            return result;
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("Не удалось прочитать ответ магазина.");
        }
    }

    public async Task<DesktopLogin> LoginAsync(Action<string, Uri> showCode, CancellationToken cancel)
    {
        var verifier = Verifier();
        var start = await Send("/api/desktop/authorize", new { challenge = Challenge(verifier), scope = "presets keys" }, cancel: cancel);
        var user = start.GetProperty("user_code").GetString()!;
        var device = start.GetProperty("device_code").GetString()!;
        var verification = new Uri(start.GetProperty("verification_uri_complete").GetString()!);
        // The verification address must use HTTPS, the expected authority and path, and no user
        // info. The user code must be exactly ten characters from A-Z and 2-9.
        if (verification.Scheme != "https" || verification.Authority != "vpn-store.example" || verification.AbsolutePath != "/desktop/authorize" || verification.UserInfo.Length > 0 || !Regex.IsMatch(user, "^[A-Z2-9]{10}$"))
            throw new InvalidOperationException("Недопустимый адрес авторизации.");
        // A code such as "ABCDE23456" is shown as "ABCDE-23456".
        showCode(user[..5] + "-" + user[5..], verification);
        // The browser is opened through the shell, and any returned Process handle is disposed at
        // once.
        using (Process.Start(new ProcessStartInfo(verification.AbsoluteUri) { UseShellExecute = true })) { }
        var deadline = DateTimeOffset.UtcNow.AddMinutes(10);
        var interval = 5;
        while (DateTimeOffset.UtcNow < deadline)
        {
            // The delay runs before every poll, including the first one.
            await Task.Delay(TimeSpan.FromSeconds(interval), cancel);
            var token = await Send("/api/desktop/token", new { device_code = device, code_verifier = verifier }, cancel: cancel);
            if (token.TryGetProperty("error", out var error))
            {
                if (error.GetString() == "authorization_pending") continue;
                // Each slow_down adds five seconds to the interval, capped at 30: 5, 10, 15, 20,
                // 25, 30, 30.
                if (error.GetString() == "slow_down") interval = Math.Min(interval + 5, 30);
                else throw new InvalidOperationException("Вход отклонён или код истёк. Начните заново.");
                continue;
            }
            var accessToken = token.GetProperty("access_token").GetString()!;
            // A token must be 43 base64url characters, the same shape Verifier produces.
            if (!Regex.IsMatch(accessToken, "^[A-Za-z0-9_-]{43}$")) throw new InvalidOperationException("Некорректный ответ авторизации.");
            return ReadLogin(await Send("/api/desktop/me", token: accessToken, cancel: cancel), accessToken);
        }
        // Reached when ten minutes pass without a token.
        throw new InvalidOperationException("Код истёк. Нажмите «Войти» ещё раз.");
    }

    public async Task<List<Preset>> Catalog(string token, CancellationToken cancel, string platform = "windows")
    {
        // Any platform other than windows or macos is rejected; windows uses the path without a
        // query string.
        if (platform is not ("windows" or "macos")) throw new ArgumentException("Неверная платформа.");
        var response = await Send(platform == "macos" ? "/api/desktop/presets?platform=macos" : "/api/desktop/presets", null, token, cancel);
        var presets = JsonSerializer.Deserialize<List<Preset>>(response.GetProperty("presets"), Json) ?? throw new ArgumentException("Некорректный каталог.");
        if (presets.Count > 200) throw new ArgumentException("Слишком большой каталог.");
        foreach (var preset in presets) preset.Validate();
        // Slugs must be unique; Acquire later looks presets up by slug.
        if (presets.Select(x => x.Slug).Distinct().Count() != presets.Count) throw new ArgumentException("Повторяющиеся пресеты.");
        return presets;
    }

    private static DesktopLogin ReadLogin(JsonElement me, string token)
    {
        var owner = me.GetProperty("owner").GetString()!;
        var scope = me.GetProperty("scope").GetString()!;
        // The owner must parse as a non-zero long, and the space-separated scope must contain
        // "keys", or the login is refused.
        if (!long.TryParse(owner, out var id) || id == 0 || !scope.Split(' ').Contains("keys")) throw new UnauthorizedAccessException();
        // KeyAccess is always true here, and the expiry is set 30 days from now.
        return new DesktopLogin { Token = token, Account = me.GetProperty("account").GetString()!, Owner = owner, KeyAccess = true, ExpiresAt = DateTimeOffset.UtcNow.AddDays(30) };
    }

    public async Task<DesktopLogin> VerifyLogin(DesktopLogin login, CancellationToken cancel)
    {
        var user = ReadLogin(await Send("/api/desktop/me", token: login.Token, cancel: cancel), login.Token);
        // An empty stored Owner accepts any account; otherwise the account must be unchanged.
        if (login.Owner.Length > 0 && login.Owner != user.Owner) throw new UnauthorizedAccessException();
        // The original expiry is kept, so re-verifying does not extend the 30 days.
        user.ExpiresAt = login.ExpiresAt;
        return user;
    }

    public async Task<List<RemoteKey>> Keys(DesktopLogin login, CancellationToken cancel)
    {
        var response = await Send("/api/desktop/keys", token: login.Token, cancel: cancel);
        // The server must echo the caller's owner, or the response is treated as unauthorised.
        if (response.GetProperty("owner").GetString() != login.Owner) throw new UnauthorizedAccessException();
        var keys = JsonSerializer.Deserialize<List<RemoteKey>>(response.GetProperty("keys"), Json) ?? throw new ArgumentException("Не удалось прочитать ключи.");
        // At most 2000 keys, with unique ids.
        if (keys.Count > 2000 || keys.Select(x => x.Id).Distinct().Count() != keys.Count) throw new ArgumentException("Некорректный список ключей.");
        foreach (var key in keys) key.Validate();
        return keys;
    }

    public async Task<List<VpnLocation>> Locations(DesktopLogin login, CancellationToken cancel)
    {
        var response = await Send("/api/desktop/locations", token: login.Token, cancel: cancel);
        if (response.GetProperty("owner").GetString() != login.Owner) throw new UnauthorizedAccessException();
        var locations = JsonSerializer.Deserialize<List<VpnLocation>>(response.GetProperty("locations"), Json) ?? throw new ArgumentException("Не удалось прочитать локации.");
        // At most 200 locations, with unique codes.
        if (locations.Count > 200 || locations.Select(x => x.Code).Distinct().Count() != locations.Count) throw new ArgumentException("Некорректный список локаций.");
        foreach (var location in locations) location.Validate();
        return locations;
    }

    public async Task ChangeLocation(DesktopLogin login, long keyId, string code, CancellationToken cancel)
    {
        var response = await Send("/api/desktop/keys/location", new { access_key_id = keyId, location_code = code }, login.Token, cancel);
        // The change counts only if the server echoes both the owner and the requested location
        // code.
        if (response.GetProperty("owner").GetString() != login.Owner || response.GetProperty("location_code").GetString() != code) throw new UnauthorizedAccessException();
    }

    public async Task<Preset> Acquire(string token, Preset preset, CancellationToken cancel)
    {
        var response = await Send("/api/desktop/presets/acquire", new { slug = preset.Slug, revision = preset.Revision }, token, cancel);
        var acquired = JsonSerializer.Deserialize<Preset>(response.GetProperty("preset"), Json) ?? throw new ArgumentException("Некорректный пресет.");
        acquired.Validate();
        // The returned preset must carry the requested slug and revision, so a preset changed on
        // the store since the catalog was read is refused.
        if (acquired.Slug != preset.Slug || acquired.Revision != preset.Revision) throw new ArgumentException("Пресет изменился. Обновите магазин.");
        return acquired;
    }

    public void Dispose() => client.Dispose();
}
