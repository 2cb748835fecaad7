/*
 * Builds knowledge drafts from the add-material inputs: a URL, a typed note, or text read from a
 * file. Input is trimmed, and a factory returns null when a required part is empty or the URL is
 * not absolute http(s). Titles are capped at 120 UTF-16 chars and bodies at 32768, and both cuts
 * go through PrefixUtf16 so a surrogate pair is never split. Every draft is stamped with the
 * current UTC Unix milliseconds and the fixed Source string. WasAccepted later looks for the
 * draft's id in the item list returned by the PUT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>
/// 将「添加资料」的输入合成一条知识草稿（网址 / 笔记 / 文件读入的文字）。
/// </summary>
public static class KnowledgeDraft
{
    /// <summary>文件读入上限（可读入内存的实际字节数，非声明大小）。</summary>
    public const int FileReadByteCap = 8 * 1_048_576; // 8 MiB
    /// <summary>来源署名。</summary>
    public const string Source = "Windows";

    /// <summary>截断标记（区分「完整资料」与「已截取」）。</summary>
    public const string TruncationMarker = "\n\n...(已截取)";

    /// <summary>本机生成新 id。标准 <c>8-4-4-4-12</c>，不带花括号，大写。</summary>
    public static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();

    /// <summary>URL 类草稿。须为合法 http(s) 绝对 URL。</summary>
    public static KnowledgeItem? FromUrl(string id, string title, string url)
    {
        var trimmedUrl = (url ?? "").Trim();
        // The check runs on the trimmed string, so the stored URL is the trimmed form; schemes
        // such as file or mailto yield null.
        if (!IsHttpUrl(trimmedUrl)) return null;
        var itemTitle = Clean(title);
        if (itemTitle.Length == 0)
            itemTitle = Uri.TryCreate(trimmedUrl, UriKind.Absolute, out var uri) ? uri!.Host : trimmedUrl;
        itemTitle = TruncateTitle(itemTitle);
        return new KnowledgeItem(id, KnowledgeKind.Url, itemTitle, NowMillis(), Source,
            Url: trimmedUrl, ExtractedText: null, ExtractedByteCount: null, FileName: null, PageCount: null, Summary: null);
    }

    /// <summary>「粘贴/键入的笔记」类草稿。text 须非空；正文过长时截断。</summary>
    public static KnowledgeItem? FromNote(string id, string title, string text)
    {
        var prose = (text ?? "").Trim();
        if (prose.Length == 0) return null;

        var itemTitle = Clean(title);
        // The derived title is the first line, cut to 60 UTF-16 chars, so the 120-char title cap
        // below never shortens it further.
        if (itemTitle.Length == 0) itemTitle = DeriveTitleFromText(prose);
        itemTitle = TruncateTitle(itemTitle);
        // Truncation comes before the byte count, so ExtractedByteCount matches the stored text
        // including any marker.
        prose = TruncateText(prose);
        var byteCount = Utf8Bytes(prose);
        return new KnowledgeItem(id, KnowledgeKind.Text, itemTitle, NowMillis(), Source,
            Url: null, ExtractedText: prose, ExtractedByteCount: byteCount, FileName: null, PageCount: null, Summary: null);
    }

    /// <summary>「文件」类草稿。fileName 为原始文件名；text 为读出的文字。</summary>
    public static KnowledgeItem? FromFile(string id, string fileName, string text)
    {
        var prose = (text ?? "").Trim();
        var trimmedFileName = Clean(fileName);
        // Both the body and the file name are required; a whitespace-only name is rejected like an
        // empty one.
        if (prose.Length == 0 || trimmedFileName.Length == 0) return null;
        prose = TruncateText(prose);
        // Only the title is capped at 120 chars; FileName keeps the full trimmed name.
        return new KnowledgeItem(id, KnowledgeKind.File, TruncateTitle(trimmedFileName), NowMillis(), Source,
            Url: null, ExtractedText: prose, ExtractedByteCount: Utf8Bytes(prose), FileName: trimmedFileName, PageCount: null, Summary: null);
    }

    /// <summary>服务端是否确认了这条资料被收下：PUT 回执的 items 中有同 id 的一条。</summary>
    public static bool WasAccepted(IReadOnlyList<KnowledgeItem> afterPut, string id) => afterPut.Any(i => string.Equals(i.Id, id, StringComparison.Ordinal));

    /// <summary>未收下时的正文。</summary>
    public static string RejectedMessage => L.T("这条没能保存：内容可能太长，或知识库已满。");

    /// <summary>http / https 绝对 URL（不含 file 等）。</summary>
    public static bool IsHttpUrl(string raw)
    {
        if (!Uri.TryCreate((raw ?? "").Trim(), UriKind.Absolute, out var u)) return false;
        return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>常见可读文本后缀（小写）。</summary>
    public static readonly IReadOnlyList<string> TextFileExtensions = new[] {
        ".txt", ".md", ".markdown", ".csv", ".json", ".log", ".xml", ".yml", ".yaml",
    };

    /// <summary>截断到 <paramref name="maxChars"/> 个 UTF-16 字符内（不切断代理对）；超出时附加截断标记。</summary>
    public static string TruncateText(string text, int maxChars = 32768)
    {
        if (text.Length <= maxChars) return text;
        // The prefix is shortened by the marker's length so prefix plus marker stays within
        // maxChars, e.g. 40000 chars with the default cap give 32758 chars plus the 10-char
        // marker.
        return PrefixUtf16(text, maxChars - TruncationMarker.Length) + TruncationMarker;
    }

    /// <summary>标题过长时截断到 120 字符并去尾部空白。</summary>
    public static string TruncateTitle(string title)
    {
        if (title.Length > 120) return PrefixUtf16(title, 120).TrimEnd();
        return title;
    }

    public static string PrefixUtf16(string s, int max)
    {
        // A non-positive limit, such as a maxChars smaller than the marker, yields an empty
        // prefix.
        if (max <= 0) return "";
        if (s.Length <= max) return s;
        var cut = max;
        // When the last kept char is a high surrogate, its low half would be lost, so the cut
        // steps back one and the result is max - 1 chars long.
        if (char.IsHighSurrogate(s[cut - 1])) cut -= 1;
        return s.Substring(0, cut);
    }

    private static string Clean(string? s) => (s ?? "").Trim();

    private static string DeriveTitleFromText(string text)
    {
        var first = text.Split('\n')[0].Trim();
        return first.Length <= 60 ? first : first[..60];
    }

    private static double NowMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Counts UTF-8 bytes, not chars, so a CJK character adds 3.
    /// </summary>
    private static int Utf8Bytes(string s) => Encoding.UTF8.GetByteCount(s);
}
