/*
 * Small auth models: a login check against an expiry held in Unix seconds, a merge preview read
 * leniently from JSON, and a bind outcome built only through three fixed cases.
 */
using System.Text.Json;

namespace Zendalin.Core.Auth;

/// <summary>启动时刷新登录态时的判定：有会话且未过期才算已登录。</summary>
public static class AuthGate
{
    /// <summary>
    /// The comparison is strict and in Unix seconds, so a token expiring exactly at now counts as
    /// logged out, and so does an empty token string.
    /// </summary>
    public static bool IsLoggedIn(StoredToken? token, DateTimeOffset now)
        => token is not null && !string.IsNullOrEmpty(token.Token)
           && token.ExpiresAt > now.ToUnixTimeSeconds();
}

/// <summary>合并预览计数。</summary>
public sealed record MergePreview(int Memories, int DictionaryTerms, int Phrases,
                                  bool Pro, long? ProUntil)
{
    public static MergePreview Parse(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return new MergePreview(0, 0, 0, false, null);
        static int Num(JsonElement o, string k)
            => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

        var pro = e.TryGetProperty("pro", out var p) && p.ValueKind == JsonValueKind.True;
        // proUntil stays null unless it is present as an integer that fits in a long; pro is set
        // only by a literal true.
        long? proUntil = e.TryGetProperty("proUntil", out var u)
                         && u.ValueKind == JsonValueKind.Number && u.TryGetInt64(out var l) ? l : null;
        return new MergePreview(Num(e, "memories"), Num(e, "dictionaryTerms"), Num(e, "phrases"), pro, proUntil);
    }
}

/// <summary>绑定结果：即时绑定 / 客户端弹确认 / 双端都是会员。</summary>
public sealed record BindOutcome
{
    /// <summary>
    /// The private constructor limits outcomes to Bound, BothPro and Conflict, and
    /// NeedsMergeConfirm is true only for Conflict.
    /// </summary>
    BindOutcome(bool bound, bool bothPro, MergePreview? preview)
    {
        IsBound = bound;
        IsBothPro = bothPro;
        Preview = preview;
    }

    public bool IsBound { get; }
    public bool IsBothPro { get; }
    public bool NeedsMergeConfirm => Preview is not null;
    public MergePreview? Preview { get; }
    public static BindOutcome Bound { get; } = new(true, false, null);
    public static BindOutcome BothPro { get; } = new(false, true, null);
    public static BindOutcome Conflict(MergePreview preview) => new(false, false, preview);
}
