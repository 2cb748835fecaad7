using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zendalin.Core.History;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;
using Zendalin.Core.Pro;

namespace Zendalin.Core.Pages;

// The history page's filter / grouping / copy / export decisions, pulled out as a pure
// value; a store action builds a fresh state. Export's text and file name take the clock
// as a parameter so callers can pin the rendered file to a fixed time.
public sealed record HistoryPageState(
    // Every row fetched so far.
    IReadOnlyList<InteractionLog> Logs,
    // Server-computed per-day usage — the source of the health chart whenever it's non-empty.
    IReadOnlyList<DailyUsageBucket> ServerDaily = null,
    HistoryFilter Filter = HistoryFilter.All,
    // How many rows of the filtered list are currently mounted — the page renders a window
    // and grows it with Load more.
    int VisibleCount = HistoryPageState.PageSize,
    bool IsLoading = false,
    string ErrorMessage = null, // a load failure that kept previous rows — the blocking error view stays out
    bool? MoreAvailable = null, // the loader's verdict on whether more pages remain — overrides the locally-derived default below
    IReadOnlyList<DailyUsageBucket> LocalDaily = null)
{
    public const int PageSize = 50;
    public const int ChartDays = 30;

    public static string Title => L.T("历史记录");

    public static string Subtitle =>
        L.T("听写、说说和翻译会按时间保存在这里。录音只保留在这台设备上，不会上传保存。");

    public static string EmptyTitle => L.T("本机还没有历史");

    public static string EmptyDetail =>
        L.T("用快捷键完成一次听写或说说后会显示在这里。上方图表统计的是账号在所有设备上的用量。");

    public static string CopyButtonTitle => L.T("复制");

    public static string KindGlyph(InteractionLog log) => log.DisplayTitle switch
    {
        "翻译" => "\uE774",
        "扩写" => "\uE710",
        "总结" => "\uE8FD",
        "改写" or "润色" => "\uE70F",
        "日程" => "\uE787",
        "天气" => "\uE706",
        "回信" => "\uE8BD",
        _ => log.Kind == InteractionKind.Dictation ? "\uE720" : "\uE734",
    };

    public static string ClearConfirmTitle => L.T("清空历史记录");
    public static string ClearConfirmDetail => L.T("本机保存的历史会被全部删除，且无法恢复。云端用量统计不受影响。");
    public static string ClearedToast => L.T("已清空");
    public static string CopiedToast => L.T("已复制");
    public static string ExportedToast => L.T("已导出");
    public static string MoreTooltip => L.T("更多");
    public static string RetentionMenuTitle => L.T("保留历史");
    public static string ClearHistoryMenuTitle => L.T("清空历史…");
    public static string ExportMenuTitle => L.T("导出为 .txt");
    public static string SaveRecordingMenuTitle => L.T("保存音频");
    public static string DeleteMenuTitle => L.T("删除");
    public static string RecordingSavedToast => L.T("已保存");
    public static string SyncToggleTitle => L.T("云同步历史");
    public static string SyncToggleDetail => L.T("在你登录的设备之间同步文字历史");

    /// <summary>
    /// Only rows with no SourceLabel and a non-empty AudioFileName have a recording to save.
    /// </summary>
    public static bool CanSaveRecording(InteractionLog log) =>
        log.SourceLabel == null && !string.IsNullOrEmpty(log.AudioFileName);

    // Only recorded dictations retry — speech questions don't.
    public static bool CanRetry(InteractionLog log) =>
        log.IsFailed && log.Kind == InteractionKind.Dictation && CanSaveRecording(log);

    // Only ever offered to signed-in users — a missing entitlement hides the entry.
    public static HistorySyncEntry SyncEntryFor(Entitlements e) => e == null
        ? HistorySyncEntry.Hidden
        : FeatureGate.StateOf(FeatureGate.Feature.HistorySync, e) switch
        {
            FeatureGate.State.On => HistorySyncEntry.Toggle,
            FeatureGate.State.Locked => HistorySyncEntry.ProToggle,
            _ => HistorySyncEntry.Hidden,
        };

    public static bool ShowExportEntry(Entitlements e) =>
        FeatureGate.ShowsEntry(FeatureGate.StateOf(FeatureGate.Feature.HistoryExport, e));

    public static string FilterTitle(HistoryFilter filter) => filter switch
    {
        HistoryFilter.All => L.T("全部"),
        HistoryFilter.Dictate => L.T("听写"),
        _ => L.T("说说"),
    };

    /// <summary>
    /// Translations always fall under Dictate, whatever their Kind, and never under the question
    /// filter.
    /// </summary>
    public static bool Matches(HistoryFilter filter, InteractionLog log) => filter switch
    {
        HistoryFilter.All => true,
        HistoryFilter.Dictate => log.Kind == InteractionKind.Dictation || log.IsTranslation,
        _ => !log.IsTranslation && log.Kind is InteractionKind.SpeechQuestion
                                            or InteractionKind.SelectionQuestion,
    };

    public IReadOnlyList<InteractionLog> FilteredLogs =>
        Logs.Where(log => Matches(Filter, log)).ToList();

    public IReadOnlyList<InteractionLog> VisibleLogs =>
        FilteredLogs.Take(Math.Max(0, VisibleCount)).ToList();

    /// <summary>
    /// The loader's answer wins whenever it has one. Without one, 120 filtered rows with 50 visible
    /// give true.
    /// </summary>
    public bool CanLoadMore =>
        MoreAvailable ?? FilteredLogs.Count > VisibleCount;

    public HistoryPageState LoadMore() =>
        CanLoadMore ? this with { VisibleCount = VisibleCount + PageSize } : this;

    /// <summary>
    /// A new filter always starts again from the first page, so a window grown under one filter
    /// never carries over to another.
    /// </summary>
    public HistoryPageState WithFilter(HistoryFilter filter) =>
        this with { Filter = filter, VisibleCount = PageSize };

    /// <summary>
    /// Loading and error only take over while there are no rows at all. Once rows exist, a failed
    /// or in-flight load still shows them.
    /// </summary>
    public ListContentKind ListContent => (IsLoading && Logs.Count == 0) ? ListContentKind.Loading
        : (ErrorMessage is not null && Logs.Count == 0) ? ListContentKind.Error
        : FilteredLogs.Count == 0 ? ListContentKind.Empty
        : ListContentKind.Items;

    // The bounded stats block renders in every rendering state — the list region alone
    // owns loading/empty/error/items — so a freshly installed app opens onto real zero
    // bars over the last 30 days.
    public bool ShowStatsCard => true;

    /// <summary>
    /// Clear and Export look at every fetched row, not just the rows the current filter shows.
    /// </summary>
    public bool IsClearEnabled => Logs.Count > 0;

    public bool IsExportEnabled => Logs.Count > 0;

    public static IReadOnlyList<HistoryGroup> Group(IReadOnlyList<InteractionLog> logs, DateTimeOffset now)
    {
        var dayOrder = new List<string>();
        var buckets = new Dictionary<string, List<InteractionLog>>(StringComparer.Ordinal);
        // Newest first: groups come out in the order their first row is met, so both the days and
        // the rows within each day run newest first.
        foreach (var log in logs.OrderByDescending(c => c.CreatedAt))
        {
            var key = DateLabel(log.CreatedAt, now);
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<InteractionLog>();
                buckets[key] = bucket;
                dayOrder.Add(key);
            }
            bucket.Add(log);
        }
        return dayOrder.Select(d => new HistoryGroup(d, buckets[d])).ToList();
    }

    public static string DateLabel(long createdAtMs, DateTimeOffset now)
    {
        // Both sides are taken in the machine's local zone, so "today" and "yesterday" follow
        // local midnight and not the offset carried by now.
        var day = DateTimeOffset.FromUnixTimeMilliseconds(createdAtMs).ToLocalTime().Date;
        var today = now.ToLocalTime().Date;
        if (day == today) return L.T("今天");
        if (day == today.AddDays(-1)) return L.T("昨天");
        // The pattern itself goes through L.T, so each language can supply its own date layout.
        return day.ToString(L.T("M月d日"), CultureInfo.InvariantCulture); // Swift "M月d日"
    }

    public static string TimeLabel(long createdAtMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(createdAtMs).ToLocalTime()
            .ToString("HH:mm", CultureInfo.InvariantCulture); // Swift "HH:mm"

    /// <summary>
    /// Questions list what was asked when there is input text. Every other row lists its answer or,
    /// failing that, its input.
    /// </summary>
    public static string ListText(InteractionLog log) =>
        log.IsQuestion && !string.IsNullOrWhiteSpace(log.InputText) ? log.InputText : BestText(log);

    // Failed rows show their saved reason (already in OutputText) as-is — tagging the raw
    // prompt "提问" would dress a recognizer error line up as something the user said.
    public static string DetailText(InteractionLog log) =>
        log.IsFailed || string.IsNullOrWhiteSpace(log.InputText)
            ? BestText(log)
            : $"{L.T(log.IsTranslation ? "原文" : "提问")}\n{log.InputText}\n\n{L.T(log.IsTranslation ? "译文" : "回答")}\n{BestText(log)}";

    // The rendered answer when there is one, else the recorded input text itself.
    public static string BestText(InteractionLog log)
    {
        var output = TextCount.TrimWhitespaceAndNewlines(log.OutputText ?? "");
        return output.Length > 0 ? output : TextCount.TrimWhitespaceAndNewlines(log.InputText ?? "");
    }

    // The server's per-day usage when it has any, else an injected local history, else the
    // usage counted locally from the rows fetched so far.
    public IReadOnlyList<DailyUsageBucket> DailyBuckets =>
        (ServerDaily is { Count: > 0 }) ? ServerDaily : (LocalDaily ?? LocalDailyBuckets(Logs));

    public static IReadOnlyList<DailyUsageBucket> LocalDailyBuckets(IReadOnlyList<InteractionLog> logs)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var log in logs)
        {
            if (log.IsFailed) continue; // failed rows carry no usage
            var key = DateTimeOffset.FromUnixTimeMilliseconds(log.CreatedAt).ToLocalTime()
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The key is the local calendar day in the same "yyyy-MM-dd" form that ChartBars looks
            // up. A day's first row starts from 0.
            counts[key] = counts.GetValueOrDefault(key) + QuotaChars(BestText(log));
        }
        // Ordinal order on "yyyy-MM-dd" keys is chronological order.
        return counts.OrderBy(c => c.Key, StringComparer.Ordinal)
            .Select(c => new DailyUsageBucket(c.Key, c.Value)).ToList();
    }

    // The usage counting rule, over the codepoints of the NFC-normalized text: every CJK
    // ideograph or kana letter alone = 1, each run of ASCII digits = 1, each run of other
    // letters = 1; combining marks leave the current run going, and everything else
    // (spaces, punctuation, symbols) ends it and counts 0.
    public static int QuotaChars(string text)
    {
        int quota = 0, run = 0; // run: 0 none, 1 letters, 2 digits
        // NFC first, so precomposed and decomposed spellings of the same text count alike. Runes
        // rather than chars, so an ideograph outside the BMP counts once, not as two surrogates.
        // Example: "ab12 中文" gives ab=1, 12=1, the space ends the run, then 中=1 and 文=1, for 4.
        foreach (var r in text.Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            var c = r.Value;
            var category = System.Text.Rune.GetUnicodeCategory(r);
            var isLetter = category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter;
            // Requiring isLetter keeps the marks and punctuation inside the kana blocks from
            // counting. An ideograph or kana also resets the run, so "中a" counts 2.
            if (IsCJK(c) || (isLetter && IsKana(c)))
            {
                quota++;
                run = 0;
            }
            else if (c is >= 48 and <= 57) // 0-9
            {
                if (run != 2) { quota++; run = 2; }
            }
            else if (isLetter)
            {
                if (run != 1) { quota++; run = 1; }
            }
            else if (category is not (UnicodeCategory.NonSpacingMark
                     or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)) // run unchanged for marks
                run = 0;
        }
        return quota;
    }

    private static bool IsCJK(int c) =>
        c is >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF    // CJK Ext A / Unified
            or >= 0xF900 and <= 0xFAFF            // CJK Compat Ideographs
            or >= 0x20000 and <= 0x2FA1F          // Ext B onwards, Compat Supplement
            or >= 0x30000 and <= 0x323AF;         // Ext G–H

    private static bool IsKana(int c) =>
        c is >= 0x3040 and <= 0x30FF              // Kana
            or >= 0x31F0 and <= 0x31FF            // Kana Ext (small ku/tsu/ko/ra/ri/ru/re/ro)
            or >= 0xFF66 and <= 0xFF9F;           // Halfwidth Katakana

    // The last ChartDays local days, oldest first. Ratios are fractions of the visible
    // max, and an all-zero window draws flat zero bars (avoid NaN/div0).
    public IReadOnlyList<ChartBar> ChartBars(DateTimeOffset now)
    {
        // ToDictionary throws on a repeated Date, so every source of DailyBuckets must hold at
        // most one bucket per day.
        var counts = DailyBuckets.ToDictionary(d => d.Date, d => d.Total, StringComparer.Ordinal);
        var today = now.ToLocalTime().Date;
        var days = new List<(string Date, int Total)>(ChartDays);
        // Offsets run from ChartDays-1 down to 0, so the list goes from today minus 29 days up to
        // today. Days with no bucket read 0.
        for (var offset = ChartDays - 1; offset >= 0; offset--)
        {
            var key = today.AddDays(-offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            days.Add((key, counts.GetValueOrDefault(key)));
        }
        var max = days.Count == 0 ? 0 : days.Max(d => d.Total);
        // Example: totals 0, 5 and 10 give ratios 0, 0.5 and 1.0. An all-zero window gives 0 for
        // every bar rather than dividing by zero.
        return days.Select(d => new ChartBar(d.Date, d.Total,
            max <= 0 ? 0.0 : (double)d.Total / max)).ToList();
    }

    // The Export format: a header stamp, then each group under a "## <label>" heading with
    // one line per row ("time [type] text"). Lines within a group are joined by "\n", with
    // a trailing "\n"; groups are separated by a blank line.
    public static string RenderForExport(IReadOnlyList<InteractionLog> logs, DateTimeOffset now)
    {
        var text = new StringBuilder();
        text.Append(L.T("Zendalin 历史记录 — 导出于 {0}", now.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).Append('\n');
        var groups = Group(logs, now);
        for (var i = 0; i < groups.Count; i++)
        {
            // The blank line goes before every group except the first. Each group's last line
            // already ends in "\n".
            if (i > 0) text.Append('\n');
            text.Append("## ").Append(groups[i].Label).Append('\n');
            // Newlines inside a row's text become spaces, so each row stays on one line of the
            // export.
            text.Append(string.Join("\n", groups[i].Logs.Select(c =>
                $"{DateTimeOffset.FromUnixTimeMilliseconds(c.CreatedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} [{c.DisplayTitle}] {BestText(c).Replace("\n", " ", StringComparison.Ordinal)}")))
                .Append('\n');
        }
        return text.ToString();
    }

    public static string ExportFileName(DateTimeOffset now) =>
        $"zendalin-history-{now.ToLocalTime():yyyy-MM-dd}.txt"; // Swift "yyyy-MM-dd"

    // One day of the health chart: its date, its total and its share of the window's max.
    public sealed record ChartBar(string Date, int Total, double Ratio);
}

// Entries are only offered to signed-in users — while signed out the row disappears
// entirely rather than reading as a capability locked until you subscribe.
public enum HistorySyncEntry { Hidden, Toggle, ProToggle }
