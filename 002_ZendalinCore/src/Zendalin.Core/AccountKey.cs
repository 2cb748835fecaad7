using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zendalin.Core;

/// <summary>
/// 稳定的账号键，用来标记一条账本记录属于哪个账号。
///
/// 账号键取 token 里稳定的身份（sub / 邮箱 / 手机），而不是 token 原文本身：
/// token 每次登入都可能变化，拿它做键会让同一账号读不到自己的记录。
/// </summary>
public static class AccountKey
{
    /// <summary>
    /// 按 sub → email → phone 优先级取账号身份；全拿不到返回 null。
    ///
    /// 邮箱取小写去空白，使大小写/空白差异不致记录被误判为不同账号。
    /// 返回值是账号身份的哈希指纹，不含任何 PII。
    /// </summary>
    public static string? Of(StoredToken? token)
    {
        if (token == null) return null;

        // 1) sub：JWT payload 的 "sub" 声明。
        var fromSub = Subject(token.Token);

        // 2) 其次邮箱，再次手机；都取不到返回 null。
        string? identity = fromSub != null ? $"sub:{fromSub}"
               : !string.IsNullOrWhiteSpace(token.Email) ? $"email:{token.Email.Trim().ToLowerInvariant()}"
               : !string.IsNullOrWhiteSpace(token.Phone) ? $"phone:{token.Phone.Trim()}"
               : null;
        if (identity == null) return null;

        // 只留 16 位十六进制（64 bit）指纹：SHA256(identity) 的前 8 字节，小写。
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)), 0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// 从 JWT 的 payload 取 "sub" 声明；段数不为 3 或 payload 为空 → null；
    /// Base64URL 解码失败 → null；JSON 解析失败 → null。
    /// </summary>
    public static string? Subject(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return null;
        var parts = jwt.Split('.');
        // A JWT has exactly three dot-separated segments. An empty payload cannot carry a sub.
        if (parts.Length != 3 || parts[1].Length == 0) return null;
        try
        {
            var p = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64URL drops the "=" padding, so pad back to a multiple of 4. For example, a
            // length of 22 gets "==" to reach 24. A length of 24 gets nothing.
            p = p.PadRight(p.Length + (4 - p.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(p);
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("sub", out var sub) || sub.ValueKind != JsonValueKind.String) return null;
            var v = sub.GetString();
            // A blank sub counts as absent, so Of falls through to email or phone.
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch (FormatException) { return null; }
        catch (JsonException) { return null; }
    }
}
