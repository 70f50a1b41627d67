/*
 * Keeps one encrypted identity record per account origin and moves the device between a plain
 * signed-in session, a pending claim and a pending logout. Read loads or creates the record, and
 * Write persists each state change before the matching network call. Restore, Activate, SignOut
 * and ConfirmLogout drive those transitions. Request is the single HTTP path: it attaches the
 * bearer token and turns failures into AccountException. Because pending flags are saved first, an
 * interrupted call leaves a record that Restore or the next sign-in can resume.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalviRio;

/// <summary>
/// Carries the HTTP status so callers can branch on Unauthorized, plus the server's Retry-After
/// delta when the response supplied one.
/// </summary>
sealed class AccountException(HttpStatusCode status, string message, TimeSpan? retryAfter = null) :
    Exception(message)
{
    public HttpStatusCode Status { get; } = status;

    public TimeSpan? RetryAfter { get; } = retryAfter;
}

sealed class Account
{
    public static readonly string Name = Environment.MachineName;
    /// <summary>
    /// Computed once at type initialization, so the environment variable is read only the first
    /// time Account is used.
    /// </summary>
    public static Uri Origin { get; } = AccountOrigin();

    private string root;
    private readonly HttpClient http;

    public Account(string root)
    {
        this.root = root;
        // Redirects are not followed, so a 3xx reply reaches Request as a non-success status and
        // is raised as AccountException.
        http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = TimeSpan.FromSeconds(20),
            BaseAddress = Origin
        };
        // HostId stays empty until LoadSession copies the record's Id.
        HostId = "";
    }

    private static Uri AccountOrigin()
    {
        var configured = Environment.GetEnvironmentVariable(
            "CALVIRIO_ACCOUNT_ORIGIN");
        // The override is accepted only as an absolute loopback http or https URI whose path is
        // exactly "/", with no query, fragment or user info. Anything else, including an unset
        // variable, falls back to the built-in origin.
        return Uri.TryCreate(configured, UriKind.Absolute, out var uri) &&
            uri.IsLoopback &&
            uri.Scheme is "http" or "https" &&
            uri.PathAndQuery == "/" &&
            uri.Fragment.Length == 0 &&
            uri.UserInfo.Length == 0
            ? uri
            : new Uri("https://account.example/");
    }

    public string? Token { get; private set; }
    public string? HostToken { get; private set; }
    public JsonObject? Profile { get; private set; }
    public string HostId { get; private set; }
    public bool ClaimPending { get; private set; }
    public bool LogoutPending { get; private set; }
    public bool LogoutNeedsSignIn { get; private set; }
    public int ConfirmedDeviceClaims { get; private set; }

    /// <summary>
    /// Named after the lowercase hex SHA-256 of the origin, so a different origin reads and writes
    /// its own separate record.
    /// </summary>
    private string IdentityPath => Path.Combine(root,
        "identity-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Origin.AbsoluteUri))).ToLowerInvariant() +
        ".dat");

    /// <summary>
    /// Serialized whole into the encrypted file. Claim and LogoutPending mark interrupted steps
    /// that Restore resumes.
    /// </summary>
    private sealed record Saved(
        string Id,
        string Key,
        string? Token,
        JsonObject? Profile = null,
        PendingClaim? Claim = null,
        bool LogoutPending = false);

    private sealed record PendingClaim(
        string Ticket,
        string Token,
        JsonObject Profile);

    private Saved Read()
    {
        if (File.Exists(IdentityPath))
        {
            WindowsFiles.Verify(IdentityPath, false);
            var encrypted = Convert.FromBase64String(File.ReadAllText(IdentityPath));
            // CurrentUser scope ties decryption to the same Windows user. The decrypted bytes are
            // zeroed after deserializing, even when deserialization throws.
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            try
            {
                return JsonSerializer.Deserialize<Saved>(plain) ?? throw new IOException(
                    "CalviRio 设备凭据无效。");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        // The first read creates a record with a random GUID id and 32 random bytes as base64url
        // without padding (44 chars minus one '=' gives 43). It is written before returning, so
        // later reads get the same key.
        var generated = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var created = new Saved(
            Guid.NewGuid().ToString(),
            generated,
            null,
            null);
        Write(created);
        return created;
    }

    private void Write(Saved saved)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(saved);
        try
        {
            var encrypted = ProtectedData.Protect(
                plain, null, DataProtectionScope.CurrentUser);
            HostProcess.WriteAtomic(IdentityPath, Convert.ToBase64String(encrypted));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Order matters: a pending logout is finished first, then a pending claim, and only a plain
    /// saved token is checked with "me" and used to fetch HostToken. With retryClaim false, a
    /// pending claim is only flagged and no request is sent.
    /// </summary>
    public async Task Restore(bool retryClaim = false)
    {
        var saved = Read();
        if (saved.LogoutPending)
        {
            LoadSession(saved);
            await ConfirmLogout(saved);
            return;
        }
        if (saved.Claim is not null)
        {
            ClaimPending = true;
            if (retryClaim)
                await CompleteClaim(saved, saved.Claim);
            return;
        }
        if (saved.Token is null) return;
        try
        {
            var response = await Request("me", token: saved.Token);
            var account = response["account"]?.AsObject() ?? throw new IOException(
                "CalviRio 未返回账号信息。");
            LoadSession(saved with { Profile = account });
            var host = await Request("device/host",
                new { id = saved.Id, name = Name, key = saved.Key, role = "host", platform = "windows" },
                saved.Token);
            HostToken = host["hostToken"]?.GetValue<string>() ?? throw new IOException(
                "CalviRio 未返回电脑的服务凭据。");
        }
        catch (AccountException error) when (error.Status == HttpStatusCode.Unauthorized)
        {
            // A rejected token clears the saved session, but the device Id and Key are kept.
            Forget();
        }
    }

    /// <summary>Completes a pending device claim, the route that Restore only flags.</summary>
    public Task RetryDeviceClaim() => Restore(retryClaim: true);

    public async Task Activate(JsonObject? profile, string? token, string? claim)
    {
        // A null profile, or a blank or null token, is rejected before the record is read.
        if (profile is null || string.IsNullOrWhiteSpace(token))
            throw new IOException("CalviRio 未返回登录凭据。");
        var saved = Read();
        if (saved.LogoutPending)
        {
            // During a pending logout, only the same account id as the saved profile may sign in,
            // and its fresh token is used to retry the unbind instead of claiming.
            if (saved.Profile?["id"]?.GetValue<string>() != profile["id"]?.GetValue<string>())
                throw new IOException("请重新登录原账号，以确认设备解绑。");
            await ConfirmLogout(saved with { Token = token, Profile = profile });
            return;
        }
        if (string.IsNullOrWhiteSpace(claim))
            throw new IOException("账号服务需要更新后才能登记此设备。");
        var pending = new PendingClaim(claim, token, profile);
        saved = saved with { Claim = pending };
        // The claim ticket and credentials are written before the request, so an interrupted claim
        // survives a restart and can be retried by Restore.
        Write(saved);
        ClaimPending = true;
        await CompleteClaim(saved, pending);
    }

    private async Task CompleteClaim(Saved saved, PendingClaim pending)
    {
        // The service answers with the device's own id and key, which replace the locally
        // generated ones. The new Saved has no Claim and no LogoutPending.
        var response = await Request("device/claim",
            new { hostId = saved.Id, key = saved.Key, ticket = pending.Ticket },
            pending.Token);
        var identity = response["device"]?.AsObject() ?? throw new IOException(
            "账号服务未返回电脑设备身份。");
        var id = identity["id"]?.GetValue<string>() ?? throw new IOException(
            "账号服务未返回电脑设备编号。");
        var key = identity["key"]?.GetValue<string>() ?? throw new IOException(
            "账号服务未返回电脑设备凭据。");
        var confirmed = new Saved(
            id,
            key,
            pending.Token,
            pending.Profile);
        Write(confirmed);
        LoadSession(confirmed);
        // The old device's host token no longer applies; Restore fetches the new one.
        HostToken = null;
        ConfirmedDeviceClaims++;
    }

    private void LoadSession(Saved saved)
    {
        Token = saved.Token;
        Profile = saved.Profile;
        HostId = saved.Id;
        LogoutPending = saved.LogoutPending;
        ClaimPending = saved.Claim is not null;
    }

    public void UpdateProfile(JsonObject? profile)
    {
        // A null profile leaves the current one unchanged.
        if (profile is not null) Profile = profile;
    }

    public async Task SignOut()
    {
        if (Token is null) return;
        // The in-memory token and profile override the saved ones, so the unbind uses the session
        // currently loaded.
        await ConfirmLogout(Read() with { Token = Token, Profile = Profile });
    }

    private async Task ConfirmLogout(Saved saved)
    {
        // The pending flag is persisted before the request, so a failure or crash leaves the
        // record for Restore to retry the unbind.
        saved = saved with { LogoutPending = true };
        Write(saved);
        LogoutPending = true;
        try
        {
            var response = await Request("device/logout",
                new { id = saved.Id, key = saved.Key, role = "host", platform = "windows" },
                saved.Token);
            // Anything other than a JSON true in "ok" counts as unconfirmed and keeps the pending
            // state.
            if (response["ok"]?.GetValue<bool>() != true)
                throw new IOException("CalviRio 未确认设备解绑。");
            Forget();
        }
        catch (AccountException error) when (error.Status == HttpStatusCode.Unauthorized)
        {
            // The account session is already revoked. The identity remains
            // pending so the next successful sign-in proves ownership again.
            LogoutNeedsSignIn = true;
            throw new IOException("请重新登录原账号，以确认设备解绑。", error);
        }
        catch (Exception error)
        {
            // Every other failure, including the unconfirmed check above and timeouts, is
            // rewrapped with the original message. The record stays pending.
            throw new IOException("解绑尚未确认，请重试。\n" + error.Message, error);
        }
    }

    public void Forget()
    {
        // Clears session, claim and logout state on disk but keeps Id and Key, so the same device
        // identity is reused at the next sign-in.
        Write(Read() with
        {
            Token = null,
            Profile = null,
            LogoutPending = false,
            Claim = null
        });
        Token = null;
        HostToken = null;
        Profile = null;
        LogoutPending = false;
        LogoutNeedsSignIn = false;
        ClaimPending = false;
    }

    public async Task<JsonObject> Request(
        string path, object? body = null, string? token = null)
    {
        // A body selects POST, otherwise GET. The path is relative to BaseAddress, so "me" becomes
        // calvirio/v1/account/me under the origin.
        using var request = new HttpRequestMessage(
            body is null ? HttpMethod.Get : HttpMethod.Post,
            "calvirio/v1/account/" + path);
        if (token is not null) request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request);
        JsonObject? envelope;
        // An unparsable body is tolerated only on error responses. On success, the JsonException
        // propagates.
        try { envelope = await response.Content.ReadFromJsonAsync<JsonObject>(); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { envelope = null; }
        // A 404 from a device endpoint is reported as a protocol version mismatch, ahead of any
        // server message.
        if (path is "device/host" or "device/claim" or "device/logout" &&
            response.StatusCode == HttpStatusCode.NotFound)
            throw new AccountException(response.StatusCode,
                "电脑端和账号中继的设备协议版本不同，请更新后重试。");
        if (!response.IsSuccessStatusCode)
        {
            // An "invalid_code" error gets a fixed message. Otherwise the server's message is
            // used, falling back to a generic text with the numeric status, e.g. 503.
            var message = envelope?["error"] is JsonValue error &&
                error.TryGetValue<string>(out var code) && code == "invalid_code"
                    ? "验证码不正确或已过期。"
                    : envelope?["message"]?.GetValue<string>() ?? $"账号服务暂不可用（{(int)response.StatusCode}）。";
            throw new AccountException(response.StatusCode, message, response.Headers.RetryAfter?.Delta);
        }
        // A JSON null body yields an empty object, so callers' lookups see missing keys instead of
        // a null envelope.
        return envelope ?? [];
    }

    /// <summary>
    /// Throws when no session is loaded, for callers that need a bearer token.
    /// </summary>
    public string RequiredToken() => Token ?? throw new InvalidOperationException("请先登录 CalviRio。");
}
