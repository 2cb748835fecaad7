/*
 * Supplies static display text and rules for a knowledge item's detail view. Metadata joins kind,
 * status, source, page count, byte size and added time with " · ", skipping any part that is
 * absent. The remaining methods use the item's kind, URL and extracted text to decide whether a
 * summary can be generated, whether the server must fetch the body, which body text to show, and
 * which URL actions appear.
 */
using System;
using System.Collections.Generic;
using Zendalin.Core.I18n;
using Zendalin.Core.Knowledge;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

public static class KnowledgeDetailState
{
    public const string UrlFieldTitle = "URL";

    public static string SummaryHeader => L.T("要点总结");

    public static string BodyHeader => L.T("原文");

    public static string DeleteButtonTitle => L.T("删除");

    public static string CopyButtonTitle => L.T("复制全文");

    public static string OpenUrlButtonTitle => L.T("在浏览器打开");

    public static string FileFieldTitle => L.T("文件");

    public static string SummaryGenerating => L.T("总结生成中…");

    public static string SummaryRetry => L.T("生成失败，点此重试");

    public static string SummaryUnavailable => L.T("暂无正文，无法生成总结");

    public static string EmptyBodyPlaceholder => L.T("暂无可预览文本。");

    /// <summary>
    /// The time formatter is passed in by the caller. The kind label is always present and first;
    /// every later part is optional.
    /// </summary>
    public static string Metadata(KnowledgeItem item, Func<long, string> formatAbsoluteTime)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(formatAbsoluteTime);

        var parts = new List<string>
        {
            KnowledgePageState.KindLabel(item.Kind),
        };

        var status = KnowledgePageState.StatusText(item);
        if (status is not null)
            parts.Add(status);

        if (!string.IsNullOrWhiteSpace(item.Source))
            parts.Add(item.Source.Trim());

        // The `is > 0` pattern excludes null as well as zero or negative counts.
        if (item.PageCount is > 0)
            parts.Add(L.T("{0} 页", item.PageCount));

        if (item.ExtractedByteCount is > 0)
            parts.Add(KnowledgePageState.FormatBytes(item.ExtractedByteCount.Value));

        // The added time is omitted when it can't be converted to Unix milliseconds.
        if (KnowledgeTimestamp.ToUnixMilliseconds(item.AddedAt) is { } addedAtMs)
            parts.Add(formatAbsoluteTime(addedAtMs));

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// URL items qualify with a non-blank URL alone; all other kinds need non-blank extracted text.
    /// </summary>
    public static bool CanGenerateSummary(KnowledgeItem item) => item.Kind switch
    {
        KnowledgeKind.Url => !string.IsNullOrWhiteSpace(item.Url),
        _ => !string.IsNullOrWhiteSpace(item.ExtractedText),
    };

    /// <summary>
    /// True only for URL items that have a URL but no stored text yet; once extracted text exists,
    /// no fetch is requested.
    /// </summary>
    public static bool NeedsServerFetch(KnowledgeItem item)
    {
        return item.Kind == KnowledgeKind.Url && !string.IsNullOrWhiteSpace(item.Url) && string.IsNullOrWhiteSpace(item.ExtractedText);
    }

    public static string BodyText(KnowledgeItem item, string? fetchedText = null)
    {
        // Non-blank fetched text wins over stored text. Whitespace-only counts as absent, so a
        // blank fetch falls back to ExtractedText, then to the placeholder.
        var body = string.IsNullOrWhiteSpace(fetchedText) ? item.ExtractedText : fetchedText;

        if (!string.IsNullOrWhiteSpace(body))
            return body;

        return EmptyBodyPlaceholder;
    }

    public static bool HasBody(KnowledgeItem item, string? fetchedText = null)
    {
        // Uses the same blank checks as BodyText, so it reports whether either source has real
        // text.
        return !string.IsNullOrWhiteSpace(fetchedText) || !string.IsNullOrWhiteSpace(item.ExtractedText);
    }

    public static string RefetchButtonTitle => L.T("重新抓取");

    public static string RefetchDoneText => L.T("已重新抓取");

    /// <summary>
    /// Uses the same condition as ShowOpenUrl: a URL item with a non-blank URL.
    /// </summary>
    public static bool ShowRefetch(KnowledgeItem item)
    {
        return item.Kind == KnowledgeKind.Url && !string.IsNullOrWhiteSpace(item.Url);
    }

    public static bool ShowOpenUrl(KnowledgeItem item)
    {
        return item.Kind == KnowledgeKind.Url && !string.IsNullOrWhiteSpace(item.Url);
    }
}
