/*
 * Applies server-issued session token renewals that arrive either as HTTP response headers or
 * inside a WebSocket hello frame. ApplyHeaders and ApplyHello each pull a token and an expiry from
 * their own format. They pass these, together with the token that sent the request, to the store's
 * TryRenew and return its result. A missing or unparseable expiry, or a malformed frame, returns
 * false without calling the store. Replacement holds the acceptance rules for a renewal, and
 * SessionTokenException carries a token error with a localized message.
 */
using System.Text.Json;

namespace Zendalin.Core;

/// <summary>会话 token 续期:服务端在响应头或 WS hello 帧里下发新 token,
/// 收到续期值后据此替换本地存储的请求 token。</summary>
public static class SessionRenewal
{
    /// <summary>HTTP 头(大小写不敏感)。</summary>
    public const string HeaderToken = "X-Zendalin-Session-Token";

    public const string HeaderExpiresAt = "X-Zendalin-Session-Expires-At";

    /// <summary>WS hello 帧的 JSON 字段。HTTP 头和 WS 帧是两条独立解析路。</summary>
    public const string WsTokenField = "sessionToken";
    public const string WsExpiresAtField = "expiresAt";

    /// <summary>服务端为本次请求签发了新 token 则返回替换值,否则 null。
    /// 只有「当前存储里的 token 就是发出这次请求的那个」时才替换:并发旧请求晚到的续命值不覆盖别人刚写入的键。</summary>
    public static StoredToken? Replacement(StoredToken? current, string requestToken, string renewedToken, double expiresAt)
    {
        // Example: when the current token expires at 1000, a renewal with expiresAt 900 or 1000 is
        // rejected. So is one at or before the current Unix time, one equal to the request token,
        // one containing whitespace, and NaN or infinity.
        if (current is null || current.Token != requestToken || string.IsNullOrWhiteSpace(renewedToken)
            || renewedToken == requestToken || renewedToken.Any(char.IsWhiteSpace)
            || !double.IsFinite(expiresAt) || expiresAt <= current.ExpiresAt
            || expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return null;
        // The with expression keeps Email, Phone and Method from the current token and changes
        // only the token and its expiry.
        return current with { Token = renewedToken, ExpiresAt = expiresAt };
    }

    /// <summary>HTTP 响应头里的续期值替换本地令牌(WS 帧那条路见 <see cref="ApplyHello"/>)。</summary>
    public static bool ApplyHeaders(ISessionTokenStore store, string requestToken, Func<string, string?> header)
    {
        string? renewed = header(HeaderToken);
        // Invariant culture makes "1234.5" parse the same under every locale. A missing header
        // makes TryParse return false.
        bool hasExpiry = double.TryParse(
            header(HeaderExpiresAt), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double expiresAt);
        // Short-circuiting means the store is never called without a valid expiry, while a null or
        // absent renewed token is still passed through for the store to judge.
        return hasExpiry && store.TryRenew(requestToken, renewed, expiresAt);
    }

    /// <summary>WS 服务端推的 hello 帧里的续期值替换本地令牌(HTTP 头那条路见 <see cref="ApplyHeaders"/>)。</summary>
    public static bool ApplyHello(ISessionTokenStore store, string requestToken, string json)
    {
        // Invalid JSON throws JsonException. An expiresAt that is not a number, such as a string,
        // makes TryGetDouble throw InvalidOperationException. Both end up as false.
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // The conditions are checked in order: object root, type "hello", string sessionToken,
            // then numeric expiresAt. The store is reached only when all of them pass.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("type", out JsonElement type)
                && type.ValueKind == JsonValueKind.String
                && type.GetString() == "hello"
                && root.TryGetProperty(WsTokenField, out JsonElement token)
                && token.ValueKind == JsonValueKind.String
                && root.TryGetProperty(WsExpiresAtField, out JsonElement expiresAt)
                && expiresAt.TryGetDouble(out double expiresAtSeconds)
                && store.TryRenew(requestToken, token.GetString(), expiresAtSeconds);
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}

/// <summary>本地登录会话凭证。</summary>
public sealed record StoredToken(
    string Token, double ExpiresAt, string? Email, string? Phone, LoginMethod? Method
);

public sealed class SessionTokenException : Exception
{
    /// <summary>
    /// Keeps the error kind so callers can branch on it without reading the localized message.
    /// </summary>
    public SessionTokenError Error { get; }

    /// <summary>
    /// Missing and Expired get specific localized messages, and any other error value gets a
    /// generic one.
    /// </summary>
    public SessionTokenException(SessionTokenError error) : base(MessageFor(error)) => Error = error;

    /// <summary>错误类型对应的本地化提示。</summary>
    private static string MessageFor(SessionTokenError e) => e switch
    {
        SessionTokenError.Missing => Zendalin.Core.I18n.L.T("请先登录 Zendalin"),
        SessionTokenError.Expired => Zendalin.Core.I18n.L.T("登录已过期，请重新登录"),
        _ => Zendalin.Core.I18n.L.T("登录状态异常"),
    };
}
