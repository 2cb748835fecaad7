/*
 * Parses a /me JSON response into a full quota record: tier, daily and weekly windows, and account
 * metadata. It can later refresh that record from per-request quota headers. Parse(string) owns
 * the JsonDocument and hands its root to Parse(JsonElement), which reads each field through
 * helpers that fall back to a default instead of failing; only a missing or non-object daily or
 * weekly throws. MergeFrom overlays header values on an existing snapshot, and FromHeadersOnly
 * builds one when no /me data exists. FrameNeedsFullRefresh decides when a new /me call is needed,
 * for example when the header tier differs from the stored one.
 */
using System.Text.Json;

namespace Zendalin.Core;

/// <summary>
/// 试听配额快照:/me 返回的完整额度视图,配额面板 / UI 展示用。
///
/// UI 以最近一次请求的配额头为准(见 <see cref="QuotaHeaderSnapshot.FromHeaders"/>);
/// 头里缺的窗口用本快照自己的值兜底,见 MergeFrom。
/// </summary>
public sealed record QuotaSnapshot(string Tier, QuotaWindow Daily, QuotaWindow Weekly)
{
    /// <summary>登录通道(/me 的 loginChannels);旧服务器没有这个字段 → None。</summary>
    public LoginChannels Channels { get; init; } = LoginChannels.None;

    /// <summary>API 给的展示名。null = /me 没给(旧服务器)。</summary>
    public string? DisplayName { get; init; }

    /// <summary>会员档位,与试听 Tier 正交。旧服务器没有 → null。</summary>
    public string? Plan { get; init; }

    /// <summary>plan 来源。旧服务器/没有 → null。</summary>
    public string? PlanSource { get; init; }

    /// <summary>GET /me 的 unlimited 标志。</summary>
    public bool Unlimited { get; init; }

    /// <summary>从这一条 /me 派生的客户端权益视图；缺少 entitlements 时保留 null，老 host 不误判为 free。</summary>
    public Zendalin.Core.Pro.Entitlements? Entitlements { get; init; }

    /// <summary>Pro 到期时刻;旧服务器没有 → null。</summary>
    public long? ProUntil { get; init; }

    /// <summary>用户数据版本。只从一条 /me 读,绝不逐字段累加。</summary>
    public UserData.UserDataRevs? DataRevs { get; init; }

    /// <summary>试听赠期(GET /me 的 giftTime)。见 <see cref="GiftTime"/>。</summary>
    public GiftTime GiftTime { get; init; }

    /// <summary>解析一条 /me 响应。</summary>
    public static QuotaSnapshot Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        // The snapshot is built entirely inside this call, because elements of a JsonDocument can
        // no longer be read once the using scope disposes it.
        return Parse(doc.RootElement);
    }

    /// <summary>从已解析的 /me JSON 根建快照;<see cref="Parse(string)"/> 转到这里。</summary>
    public static QuotaSnapshot Parse(JsonElement root)
    {
        // A missing tier, or one sent as a non-string such as a number or JSON null, falls back to
        // "free".
        string tier = root.TryGetProperty("tier", out JsonElement t) && t.ValueKind == JsonValueKind.String
            ? t.GetString()! : "free";
        // Daily and weekly are the only required parts: ReadObject throws when either is absent or
        // not an object. Every field read below instead degrades to a default.
        return new QuotaSnapshot(tier, ReadWindow(ReadObject(root, "daily")), ReadWindow(ReadObject(root, "weekly")))
        {
            // Each init value is read independently, so a response without loginChannels or plan
            // still yields a snapshot with Channels None and Plan null.
            Channels = ReadChannels(root),
            DisplayName = ReadString(root, "displayName"),
            Plan = ReadString(root, "plan"),
            PlanSource = ReadString(root, "planSource"),
            ProUntil = ReadLong(root, "proUntil"),
            Entitlements = Zendalin.Core.Pro.Entitlements.TryParse(root),
            GiftTime = Zendalin.Core.GiftTime.Parse(root),
            Unlimited = ReadBool(root, "unlimited"),
            DataRevs = Zendalin.Core.UserData.UserDataRevs.TryParse(root),
        };
    }

    // /me 没返回 unlimited 时视为 false(严格 JSON === true,不把字符串"true"也算进去)。
    private static bool ReadBool(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.True;

    private static JsonElement ReadObject(JsonElement root, string name)
    {
        // GetProperty throws KeyNotFoundException when the property is absent, so a missing window
        // and a wrongly typed window surface as the same exception type.
        JsonElement el = root.GetProperty(name);
        if (el.ValueKind != JsonValueKind.Object)
            throw new KeyNotFoundException($"{name} 存在但不是 JSON 对象(ValueKind={el.ValueKind})");
        return el;
    }

    /// <summary>
    /// Used is taken exactly as sent, not recomputed from limit and remaining as the header path
    /// does. A missing resetAt becomes an empty string.
    /// </summary>
    private static QuotaWindow ReadWindow(JsonElement win) => new(
        ReadInt(win, "used"),
        ReadInt(win, "limit"),
        ReadInt(win, "remaining"),
        ReadString(win, "resetAt") ?? "");

    /// <summary>
    /// Absent, non-numeric or non-Int32 values such as 1.5 or 3000000000 all read as 0, so a
    /// malformed window still yields counts instead of an error.
    /// </summary>
    private static int ReadInt(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number
        && e.TryGetInt32(out int n)
            ? n
            : 0;

    private static string? ReadString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()!
            : null;

    /// <summary>
    /// Apple and Google count only when they are JSON true, while email and phone stay null when
    /// absent or not strings.
    /// </summary>
    private static LoginChannels ReadChannels(JsonElement root)
    {
        // An absent or non-object loginChannels maps to None rather than to a record of false and
        // null fields.
        if (!root.TryGetProperty("loginChannels", out JsonElement lc) || lc.ValueKind != JsonValueKind.Object)
        {
            return LoginChannels.None;
        }

        return new LoginChannels(
            Apple: lc.TryGetProperty("apple", out JsonElement a) && a.ValueKind == JsonValueKind.True,
            Email: ReadString(lc, "email"),
            Phone: ReadString(lc, "phone"),
            Google: lc.TryGetProperty("google", out JsonElement g) && g.ValueKind == JsonValueKind.True
        );
    }

    /// <summary>
    /// Unlike ReadInt, an unusable value yields null here, which keeps a missing proUntil distinct
    /// from zero.
    /// </summary>
    private static long? ReadLong(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long n)
            ? n
            : null;

    /// <summary>用最近一次请求的配额头覆盖快照;头里缺的 Tier/窗口沿用快照自己的值。</summary>
    public QuotaSnapshot MergeFrom(QuotaHeaderSnapshot headers) => this with
    {
        // daily/weekly/tier 走合并;channels/displayName/plan/planSource/proUntil/giftTime/dataRevs 沿用已有快照取值;
        // Entitlements 随 Tier 派生:Tier 被头覆写即丢弃。
        Tier = headers.Tier ?? Tier,
        Daily = headers.Daily ?? Daily,
        Weekly = headers.Weekly ?? Weekly,
        Unlimited = headers.Unlimited,
        Entitlements = TierChangesWith(headers) ? null : Entitlements,
    };

    /// <summary>头里携带的 Tier 与快照不同(服务器切档)。</summary>
    public bool TierChangesWith(QuotaHeaderSnapshot headers) =>
        headers.Tier is { } tier && tier != Tier;

    /// <summary>
    /// 帧要不要该发一次 GET /me:
    /// 没上一次快照、上一次 /me 没带上权益、头里 Tier 被服务器切了都得发。
    /// </summary>
    public static bool FrameNeedsFullRefresh(QuotaSnapshot? last, QuotaHeaderSnapshot headers) =>
        last is null || last.Entitlements is null || last.TierChangesWith(headers);

    /// <summary>只有配额头、没有 /me 的快照;Tier 缺失按 free,窗口缺失为空窗口。</summary>
    public static QuotaSnapshot FromHeadersOnly(QuotaHeaderSnapshot headers) => new(
        Tier: headers.Tier ?? "free",
        Daily: headers.Daily ?? QuotaWindow.Empty,
        Weekly: headers.Weekly ?? QuotaWindow.Empty
    ) { Unlimited = headers.Unlimited };
}
