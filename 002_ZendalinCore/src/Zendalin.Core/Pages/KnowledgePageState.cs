/*
 * Immutable view state for the knowledge page, derived from the item list and an optional cap
 * policy: empty state versus list, the count header, the over-cap notice and the total-byte
 * header. Static helpers add, remove, toggle or adopt server results by returning a new list, and
 * they hand back the input list itself when nothing changes. Other helpers map exceptions to
 * user-facing text, map kinds to accent, glyph and label, and build each row's subtitle from index
 * status, size, source and relative time. All visible text goes through L.T.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Pages;

/// <summary>
/// 知识库页的状态：0 条时画空态，有条目时画列表与条数、体积表头。
/// </summary>
public sealed record KnowledgePageState(
    IReadOnlyList<KnowledgeItem> Items,
    KnowledgeCapPolicy? Cap = null)
{
    /// <summary>页标题。</summary>
    public static string Title => L.T("知识库");

    /// <summary>空态标题。</summary>
    public static string EmptyTitle => L.T("尚无知识库资料");

    /// <summary>空态描述。</summary>
    public static string EmptyDetail => L.T("保存文件、网页或长文本后，说说时会自动参考里面的相关内容。");

    /// <summary>启用开关的无障碍提示。</summary>
    public static string EnableToggleHint => L.T("启用");

    /// <summary>资料项操作失败时的统一文案。</summary>
    public static string ItemActionFailureText(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        string text;
        // Order matters: a session-token error shows its own message, backend errors are
        // classified next, transport-level exceptions get the network text, and anything else gets
        // the service-unavailable text.
        if (ex is SessionTokenException)
            text = ex.Message;
        else if (ex is BackendException backend)
            text = BackendFailureText(backend);
        else if (ex is System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException or System.IO.IOException)
            text = L.T("网络异常,请稍后再试");
        else
            text = BackendException.ServiceUnavailableMessage;
        return text;
    }

    /// <summary>后端错误 → 文案：服务繁忙类统一为服务不可用，否则用服务端给出的文案；未授权时提示重新登录。</summary>
    private static string BackendFailureText(BackendException b)
    {
        var code = b.Error?.Code ?? "";
        // A 5xx or 429 status, or one of these codes, overrides any message the server sent.
        if (b.StatusCode >= 500 || b.StatusCode == 429 || code is "server_busy" or "internal")
            return BackendException.ServiceUnavailableMessage;
        var message = b.Error?.UserFacingMessage();
        // A server-supplied user message wins even for a 401.
        if (message is not null) return message;
        // Only a response that is neither a 401 nor coded unauthorized falls back to the generic
        // empty message; those two cases reach the re-login text.
        if (b.StatusCode != 401 && code != "unauthorized")
            return Ask.AskSession.EmptyTranslationMessage;
        return L.T("登录已过期，请重新登录");
    }

    /// <summary>最近一分钟内入库时的相对时间</summary>
    public static string JustNowText => L.T("刚刚");

    /// <summary>添加菜单入口。</summary>
    public static IReadOnlyList<string> AddMenuTitles => new[]
    {
        L.T("添加 URL"),
        L.T("选择文件"),
        L.T("笔记文本"),
    };

    /// <summary>显示空态。</summary>
    public bool ShowEmptyState => Items.Count == 0;

    /// <summary>显示列表。</summary>
    public bool ShowList => !ShowEmptyState;

    /// <summary>表头条数。</summary>
    public string CountHeader => (Cap ?? KnowledgeCapPolicy.ForMax(null)).UsageLabel(Items.Count);

    /// <summary>超出额度时的通知（<see cref="KnowledgeCapPolicy.OverCapNotice"/>）；无额度策略时为 null。</summary>
    public string? OverCapNotice => Cap?.OverCapNotice(Items.Count);

    /// <summary>全部条目的抽取字节数之和。</summary>
    public int TotalExtractedBytes => Items.Sum(static b => b.ExtractedByteCount ?? 0);

    /// <summary>用 <see cref="FormatBytes"/> 格式描述</summary>
    public string TotalBytesHeader => FormatBytes(TotalExtractedBytes);

    /// <summary>添加入口始终显示。</summary>
    public bool ShowAddButton => true;

    /// <summary>追加一条新入库（最近优先，最多 20 条）。<paramref name="cap"/> 不允许再添加时原样返回。</summary>
    public static IReadOnlyList<KnowledgeItem> WithItemAdded(
        IReadOnlyList<KnowledgeItem> items, KnowledgeItem item, KnowledgeCapPolicy? cap = null)
    {
        // The cap is checked against the count before adding, and a null cap skips the check.
        if (cap is { } policy && !policy.CanAdd(items.Count)) return items;
        // The new item goes first (most recent first), e.g. 20 items plus one give 21, and the
        // trim removes the last, oldest one.
        var next = new List<KnowledgeItem>(items.Count + 1) { item };
        next.AddRange(items);
        if (next.Count > 20) next.RemoveRange(20, next.Count - 20);
        return next;
    }

    /// <summary>删除指定下标（越界原样返回）</summary>
    public static IReadOnlyList<KnowledgeItem> WithItemRemovedAt(
        IReadOnlyList<KnowledgeItem> items, int index)
    {
        if (index < 0 || index >= items.Count) return items;
        var next = new List<KnowledgeItem>();
        // Filters by position, not by id, so a duplicate id elsewhere in the list is kept.
        next.AddRange(items.Where((_, i) => i != index));
        return next;
    }

    /// <summary>相对入库时间。时间戳无效时返回空串；一分钟内返回「刚刚」。</summary>
    public static string RelativeTime(double addedAtRaw, DateTimeOffset now)
    {
        var ms = Knowledge.KnowledgeTimestamp.ToUnixMilliseconds(addedAtRaw);
        // An unconvertible timestamp yields an empty string, which Subtitle then skips.
        if (ms is not { } sinceMs) return "";
        // A future timestamp gives a negative span, which is also under 60 seconds and so reads as
        // just now.
        if (IsJustNow(addedAtRaw, now)) return JustNowText;
        var span = now - DateTimeOffset.FromUnixTimeMilliseconds(sinceMs);
        // Each unit is truncated: 90 minutes gives 1 hour, 45 days give 1 month, and 364 days give
        // 12 months, because months are 30 days and years 365.
        if (span.TotalMinutes < 60) return L.T("{0} 分钟前", (int)span.TotalMinutes);
        if (span.TotalHours < 24) return L.T("{0} 小时前", (int)span.TotalHours);
        if (span.TotalDays < 30) return L.T("{0} 天前", (int)span.TotalDays);
        if (span.TotalDays < 365) return L.T("{0} 个月前", (int)(span.TotalDays / 30));
        return L.T("{0} 年前", (int)(span.TotalDays / 365));
    }

    /// <summary>字节数格式化为 B / KB / MB（一位小数，固定区域格式）。</summary>
    public static string FormatBytes(int bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        // Invariant culture keeps a dot separator, e.g. 1536 gives "1.5 KB" and 1048576 gives "1.0
        // MB".
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F1", CultureInfo.InvariantCulture) + " KB";
        return (bytes / (1024.0 * 1024)).ToString("F1", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>类型 → 强调色。</summary>
    public static KnowledgeAccent AccentFor(KnowledgeKind kind) => kind switch
    {
        KnowledgeKind.Url => KnowledgeAccent.Url,
        KnowledgeKind.Text => KnowledgeAccent.Text,
        _ => KnowledgeAccent.File,
    };

    /// <summary>
    /// 类型 → 图标字形：链接（E774）、笔记页（E8A5）、文档（E729）。
    /// </summary>
    public static string GlyphFor(KnowledgeKind kind) => kind switch
    {
        KnowledgeKind.Url => "\uE774",
        KnowledgeKind.Text => "\uE8A5",
        _ => "\uE729",
    };

    /// <summary>类型可见标签。</summary>
    public static string KindLabel(KnowledgeKind kind) => kind switch
    {
        KnowledgeKind.Url => L.T("网页"),
        KnowledgeKind.Text => L.T("文本"),
        _ => L.T("文档"),
    };

    /// <summary>一条资料的副标题：状态 · 页数 · 字节数 · 来源 · 相对时间（缺项略过）。</summary>
    public static string Subtitle(KnowledgeItem item, string relativeTime)
    {
        var parts = new List<string>(5);
        var status = StatusText(item);
        if (status is not null) parts.Add(status);
        if (item.PageCount is { } n) parts.Add(L.T("{0} 页", n));
        // 索引就绪且有字数时，字数已在状态里，不再显示字节数。
        if (item.ExtractedByteCount is { } c && !HasReadyCharCount(item)) parts.Add(FormatBytes(c));
        if (item.Source is { } src) parts.Add(src);
        // An empty relative time, as from an invalid timestamp, adds no trailing separator.
        if (!string.IsNullOrEmpty(relativeTime)) parts.Add(relativeTime);
        return string.Join(" · ", parts);
    }

    /// <summary>索引状态文案：就绪时为字数，处理中 / 失败各有文案；没有可显示的状态时返回 <c>null</c>。</summary>
    public static string? StatusText(KnowledgeItem item) => item.Index switch
    {
        { Status: KnowledgeIndexStatus.Ready, Chars: { } n } when n > 0 => HomePageState.FormatChars(n),
        { Status: KnowledgeIndexStatus.Pending } => L.T("处理中"),
        { Status: KnowledgeIndexStatus.Failed } => item.Kind == KnowledgeKind.Url ? L.T("处理失败，可重试") : L.T("处理失败"),
        _ => null,
    };

    /// <summary>
    /// Mirrors the first StatusText case, so the byte size is hidden only when the status actually
    /// shows a char count.
    /// </summary>
    private static bool HasReadyCharCount(KnowledgeItem item) =>
        item.Index is { Status: KnowledgeIndexStatus.Ready, Chars: > 0 };

    /// <summary>索引失败时状态以警示样式显示。</summary>
    public static bool StatusIsWarning(KnowledgeItem item) =>
        item.Index?.Status == KnowledgeIndexStatus.Failed;

    /// <summary>未启用的条目变暗。</summary>
    public static bool IsDimmed(KnowledgeItem item) => !item.IsEnabled;

    /// <summary>只改指定 id 的启用状态；找不到 id 时原样返回。</summary>
    public static IReadOnlyList<KnowledgeItem> WithItemEnabled(
        IReadOnlyList<KnowledgeItem> items, string id, bool? enabled)
    {
        var i = IndexOf(items, id);
        if (i < 0) return items;
        var list = items.ToList();
        // The with-copy replaces only Enabled; the rest of the record stays as it was.
        list[i] = list[i] with { Enabled = enabled };
        return list;
    }

    /// <summary>采纳启用开关的后端回执：以服务端的启用状态（无则用请求值）替换当条，并带上服务端的索引信息。</summary>
    /// <param name="items">当前列表。</param>
    /// <param name="id">条目 id。</param>
    /// <param name="requested">请求的启用状态。</param>
    /// <param name="server">服务端回执中的条目；可为 null。</param>
    public static IReadOnlyList<KnowledgeItem> AdoptEnabledResult(
        IReadOnlyList<KnowledgeItem> items, string id, bool requested, KnowledgeItem? server)
    {
        // The server's enabled value wins, and the requested value is used only when the reply has
        // none.
        var next = WithItemEnabled(items, id, server?.Enabled ?? requested);
        if (server?.Index is not { } info) return next;
        // The id is looked up again because WithItemEnabled returns the unchanged list when the id
        // is missing.
        var i = IndexOf(next, id);
        if (i < 0) return next;
        var list = next.ToList();
        list[i] = list[i] with { Index = info };
        return list;
    }

    /// <summary>按 id 查找下标；找不到返回 -1。</summary>
    private static int IndexOf(IReadOnlyList<KnowledgeItem> items, string id)
    {
        // Ordinal comparison; with duplicate ids the first match is used.
        for (var i = 0; i < items.Count; i++)
            if (string.Equals(items[i].Id, id, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>入库时间是否在一分钟以内。</summary>
    public static bool IsJustNow(double addedAtRaw, DateTimeOffset now)
    {
        var ms = Knowledge.KnowledgeTimestamp.ToUnixMilliseconds(addedAtRaw);
        // A timestamp that cannot be converted is never just now.
        return ms is { } sinceMs &&
            (now - DateTimeOffset.FromUnixTimeMilliseconds(sinceMs)).TotalSeconds < 60;
    }
}
