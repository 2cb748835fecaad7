/*
 * Turns a backend error body into a BackendError and carries it, with the HTTP status code, in a
 * BackendException. TryParse reads the JSON, and WithMessageLang can copy in the language that a
 * response header declared. The exception constructor then asks UserFacingMessage for its Message
 * and falls back to the localized busy-service text when there is nothing to show. Limit and
 * Feature are filled only from the object form.
 */
using System.Text.Json;
using Zendalin.Core.I18n;

namespace Zendalin.Core;

public sealed record BackendError(string Code, string Message)
{
    /// <summary>响应头名：后端用它宣告 Message 的实际语言。</summary>
    public const string MessageLangHeader = "X-Zendalin-Message-Lang";

    public int? Limit { get; init; }

    public string? Feature { get; init; }

    /// <summary>后端宣告的 Message 语言（取自 <see cref="MessageLangHeader"/> 响应头）；未宣告时为 null。</summary>
    public string? MessageLang { get; init; }

    /// <summary><see cref="MessageLang"/>为非空白，即“后端改写过这段文案且宣告出了它的语言”。</summary>
    public bool IsMessageMarkedUserFacing => !string.IsNullOrWhiteSpace(MessageLang);

    /// <summary>返回可展示给用户的 message（去首尾空白后非空）；
    /// 空串或不含任何中文字符时返回 null。用于区分「后端真正给了原因」与「空壳包装」。
    ///
    /// 已由后端宣告语言的文案（<see cref="IsMessageMarkedUserFacing"/>）跳过中文字符检查，
    /// 否则外语文案会被整段当作无效而丢弃。</summary>
    public string? UserFacingMessage()
    {
        // Trimming first makes a whitespace-only message count as empty, and the trimmed text is
        // what gets returned.
        var cleaned = Message.Trim();
        if (cleaned.Length == 0) return null;
        if (IsMessageMarkedUserFacing) return cleaned;
        // Without a declared language, one character in this range is enough: "Quota 已满" is kept
        // whole, while "quota exceeded" gives null.
        return cleaned.Any(c => c >= '一' && c <= '鿿') ? cleaned : null;
    }

    /// <summary>复制一份并标上这段消息的语言（空白 → null，即语言未知），驱动
    /// <see cref="IsMessageMarkedUserFacing"/>。</summary>
    public BackendError WithMessageLang(string? lang)
        => this with { MessageLang = string.IsNullOrWhiteSpace(lang) ? null : lang.Trim() };

    /// <summary>解析 {"error":{"code","message","limit","feature"}}，
    /// 也兼容简化形式 {"error":"code","message":"..."}。其他结构或非法 JSON 返回 null。</summary>
    public static BackendError? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("error", out var e)) return null;

            // In the string form the code comes from "error" and the message from the root, so
            // {"error":"rate_limited","message":"稍后再试"} gives Code "rate_limited" with Limit and
            // Feature null; a number, array or null under "error" gives null.
            return e.ValueKind switch
            {
                JsonValueKind.Object => new BackendError(GetString(e, "code"), GetString(e, "message"))
                {
                    Limit = GetInt(e, "limit"),
                    Feature = GetString(e, "feature", null),
                },
                JsonValueKind.String => new BackendError(e.GetString() ?? "", GetString(doc.RootElement, "message")),
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string GetString(JsonElement o, string key)
    {
        // Missing or non-string values become "", so Code and Message from TryParse are never
        // null.
        return o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    private static string? GetString(JsonElement o, string key, string? fallback)
    {
        return o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : fallback;
    }

    private static int? GetInt(JsonElement o, string key)
    {
        // Values that are not whole numbers fitting in an int, such as 2.5 or 1e12, give null
        // instead of throwing.
        return o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
    }
}

public sealed class BackendException(int statusCode, BackendError? error)
    : Exception(ErrorMessageFor(error))
{
    public static string ServiceUnavailableMessage
        => L.T("现在使用的人比较多，请稍等几秒再试");

    public int StatusCode { get; } = statusCode;

    public BackendError? Error { get; } = error;

    /// <summary>
    /// A null error, or one with no showable text, yields ServiceUnavailableMessage.
    /// </summary>
    private static string ErrorMessageFor(BackendError? error)
        => error?.UserFacingMessage() ?? ServiceUnavailableMessage;
}
