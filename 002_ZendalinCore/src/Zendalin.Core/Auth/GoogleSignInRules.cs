/*
 * Pure rules for Google sign-in and account binding: ordering the login channels by region, making
 * a PKCE verifier and challenge pair, reading the enable flag from config JSON, checking the
 * authorize URL before a browser opens it, and turning the loopback callback query into a
 * cancelled, failed or ticket result. A caller makes a verifier with NewVerifier and sends
 * Challenge(verifier) with IntentValue. It later passes the callback query and the same intent to
 * ParseCallback. MessageFor maps the final status to user text. The probe and port constants are
 * plain values for callers, and nothing here uses the network.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;

namespace Zendalin.Core.Auth;

/// <summary>
/// Google 登录与绑定的纯规则。
/// 不联网、不碰文件。
/// </summary>
public static class GoogleSignInRules
{
    public static string ButtonTitle => L.T("通过 Google 继续");
    public static string UnreachableMessage => L.T("连不上 Google，可以改用其他方式登录。");
    public static string FailedMessage => L.T("Google 登录未完成，请重试");
    public static string BoundMessage => L.T("已绑定 Google 账号");

    /// <summary>探测 URL。</summary>
    public const string ProbeUrl = "https://www.google.com/generate_204";
    /// <summary>探测超时 ~2s。</summary>
    public const int ProbeTimeoutMs = 2000;

    /// <summary>平台。固定传此值，不按 OS 推断。</summary>
    public const string Platform = "windows";
    /// <summary>环回回调来源。固定传此值。</summary>
    public const string LoopbackReturn = "loopback";
    /// <summary>浏览器打开的默认回跳路径。</summary>
    public const string CallbackPath = "/google";
    /// <summary>可监听端口范围(客户端指定端口法)。</summary>
    public const int MinLoopbackPort = 1024;
    public const int MaxLoopbackPort = 65535;

    /// <summary>
    /// 登录区顺序：国区(CN)手机号/邮箱在上，其他地区 Apple/Google 在上。
    /// Apple 与 Google 只在可用时进入列表。
    /// </summary>
    public static IReadOnlyList<LoginChannel> LoginOrder(string? region, bool hasApple, bool hasGoogle)
    {
        // The region check ignores case, so "cn" also gives the CN order; null or any other region
        // gets the second order.
        var order = string.Equals(region, "CN", StringComparison.OrdinalIgnoreCase)
            ? new[] { LoginChannel.Phone, LoginChannel.Email, LoginChannel.Apple, LoginChannel.Google }
            : new[] { LoginChannel.Apple, LoginChannel.Google, LoginChannel.Email, LoginChannel.Phone };
        var list = new List<LoginChannel>();
        // Apple is kept only if hasApple is true and Google only if hasGoogle is true, and
        // relative order is preserved; for example, region "US" with no Apple gives Google, Email,
        // Phone.
        list.AddRange(order.Where(c => c != LoginChannel.Apple || hasApple)
                           .Where(c => c != LoginChannel.Google || hasGoogle));
        return list.AsReadOnly();
    }

    /// <summary>
    /// PKCE verifier(RFC 7636)：32 字节随机数 base64url 无填充。
    /// </summary>
    public static string NewVerifier() => ToBase64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>challenge = BASE64URL(SHA256(verifier))。</summary>
    public static string Challenge(string verifier) =>
        ToBase64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>登录尝试的唯一取值 login；绑定尝试 bind。回调里也必须原样带这个值。</summary>
    public static string IntentValue(GoogleIntent intent) =>
        intent == GoogleIntent.Bind ? "bind" : "login";

    /// <summary>
    /// 从 /api/v1/config 的 <c>googleSignIn</c> 读开关真值。
    /// 配置里没有该键视为关闭。
    /// </summary>
    public static bool EnabledInConfig(string? configJson)
    {
        // Null or empty config counts as disabled without attempting a parse.
        if (string.IsNullOrEmpty(configJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(configJson);
            // Only a JSON literal true enables the flag; the string "true", the number 1, or a
            // root that is not an object all give false, and malformed JSON is caught below and
            // also gives false.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("googleSignIn", out var v)
                && v.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// 服务端返回的授权地址只应是绝对 HTTPS URL。UI 以此校验后才打开浏览器。
    /// </summary>
    public static bool IsOpenableAuthorizeUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && !string.IsNullOrEmpty(uri.Host);

    /// <summary>
    /// 解析本机回跳地址的 query：intent、ticket 或 error。
    /// </summary>
    public static GoogleCallback ParseCallback(string query, GoogleIntent expected)
    {
        // Repeated keys keep their first value, because ParseQuery uses TryAdd.
        var q = ParseQuery(query);
        q.TryGetValue("intent", out var intent);
        // A non-empty error wins over any ticket in the same query; only the exact value
        // "cancelled" maps to Cancelled, and any other value maps to Failed. An empty error= is
        // ignored.
        if (q.TryGetValue("error", out var error) && error.Length > 0)
        {
            return new GoogleCallback(
                string.Equals(error, "cancelled", StringComparison.Ordinal)
                    ? GoogleCallbackKind.Cancelled
                    : GoogleCallbackKind.Failed, null);
        }
        // A missing or malformed ticket fails whatever the intent is.
        if (!q.TryGetValue("ticket", out var ticket) || !IsTicket(ticket))
            return new GoogleCallback(GoogleCallbackKind.Failed, null);
        // A missing intent defaults to "login", so a callback without intent is accepted for a
        // login attempt but fails for a bind attempt.
        return (intent ?? "login") == IntentValue(expected)
            ? new GoogleCallback(GoogleCallbackKind.Ticket, ticket)
            : new GoogleCallback(GoogleCallbackKind.Failed, null);
    }

    /// <summary>回调等待时限 5 分钟。</summary>
    public static readonly TimeSpan CallbackTimeout = TimeSpan.FromMinutes(5);

    /// <summary>ticket 是不透明串，固定 43 字符，由 base64url 字符集构成。</summary>
    public static bool IsTicket(string? ticket) =>
        ticket is { Length: 43 } && ticket.All(b => b is >= 'A' and <= 'Z' or >= 'a' and <= 'z'
                                                    or >= '0' and <= '9' or '-' or '_');

    /// <summary>失败态主文案：连不上 Google / 登录未完成。其余结果无提示文案。</summary>
    public static string? MessageFor(GoogleSignInStatus status) => status switch
    {
        GoogleSignInStatus.Unreachable => UnreachableMessage,
        GoogleSignInStatus.Failed => FailedMessage,
        _ => null,
    };

    /// <summary>
    /// Each pair is split at its first '='; a pair without '=' gets an empty value, so
    /// "?a=1&amp;b&amp;a=2" gives a→"1" and b→"".
    /// </summary>
    static Dictionary<string, string> ParseQuery(string? query)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(query)) return map;
        // One leading '?' is stripped so both the bare form and the Uri.Query form parse the same
        // way.
        var body = query[0] == '?' ? query[1..] : query;
        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            var k = Decode(i < 0 ? pair : pair[..i]);
            var v = i < 0 ? "" : Decode(pair[(i + 1)..]);
            map.TryAdd(k, v);
        }
        return map;
    }

    // query 是 application/x-www-form-urlencoded(空格编码为 '+')，先换空格再 percent-decode。
    static string Decode(string s)
    {
        // If unescaping throws UriFormatException, that piece stays undecoded instead of aborting
        // the whole parse.
        try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
        catch (UriFormatException) { return s; }
    }

    /// <summary>
    /// Maps standard base64 onto the base64url alphabet and drops the padding; 32 bytes give 44
    /// characters ending in one '=', so both the verifier and the SHA-256 challenge come out at 43
    /// characters.
    /// </summary>
    static string ToBase64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>回跳解析结果：种类 + 成功时的 ticket。</summary>
public sealed record GoogleCallback(GoogleCallbackKind Kind, string? Ticket);

/// <summary>登录结果：状态 + 取得的会话态。</summary>
public sealed record GoogleLoginResult(GoogleSignInStatus Status, StoredToken? Token = null)
{
    /// <summary>失败态主文案。</summary>
    public string? Message => GoogleSignInRules.MessageFor(Status);
}

/// <summary>绑定用的 ticket 与 PKCE verifier。</summary>
public sealed record GoogleBindTicket(string Ticket, string Verifier);
