/*
 * Pulls the first learned term out of a response JSON, decides whether a notice is still timely,
 * and builds the notice text with long terms shortened. The helpers are static and keep no state.
 * DictateLearningSession calls IsFresh with the time just before its emit call and the time it
 * returned, before raising Learned.
 */
using System;
using System.Text.Json;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Dictate
{
    /// <summary>
    /// 听写自动学词的成功提示：回包解析与提示文案。
    /// </summary>
    public static class DictLearnNotice
    {
        /// <summary>超过 14 个字形的词条以「…」截断显示，保留首尾各 7 个。</summary>
        public static string DisplayTerm(string term)
        {
            // Counts text elements rather than chars, so a combined emoji or accent sequence
            // counts as one and is kept whole by the cut.
            var info = new System.Globalization.StringInfo(term);
            int n = info.LengthInTextElements;
            if (n <= 14)
            {
                return term;
            }
            // Example: a 20-element term keeps elements 0–6, the ellipsis, then elements 13–19,
            // showing 15 elements in all.
            int half = 7;
            return info.SubstringByTextElements(0, half)
                + "…"
                + info.SubstringByTextElements(n - half, half);
        }

        /// <summary>
        /// 取回包 autoAddedTerms 里第一个非空的 term。字段缺失、空数组、顶层或
        /// 词条条目不是对象、JSON 解析失败都返回 null。
        /// </summary>
        public static string FirstLearnedTerm(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(responseJson))
                {
                    JsonElement root = document.RootElement;
                    // Any shape other than an object holding an autoAddedTerms array yields null
                    // rather than throwing.
                    if (root.ValueKind != JsonValueKind.Object
                        || !root.TryGetProperty("autoAddedTerms", out JsonElement terms)
                        || terms.ValueKind != JsonValueKind.Array)
                    {
                        return null;
                    }
                    foreach (JsonElement entry in terms.EnumerateArray())
                    {
                        if (entry.ValueKind == JsonValueKind.Object
                            && entry.TryGetProperty("term", out JsonElement term)
                            && term.ValueKind == JsonValueKind.String)
                        {
                            // A whitespace-only term trims to empty and is skipped, so the scan
                            // moves on to the next entry.
                            string value = term.GetString()?.Trim();
                            if (!string.IsNullOrEmpty(value))
                            {
                                return value;
                            }
                        }
                    }
                    return null;
                }
            }
            catch (JsonException)
            {
                // Only JsonException is absorbed; malformed input returns null.
                return null;
            }
        }

        /// <summary>
        /// 提示必须在听写结束时刻 30 秒内到达，回包延迟再高也不能把提示
        /// 报到上一段听写头上。
        /// </summary>
        public static bool IsFresh(DateTimeOffset finishedAt, DateTimeOffset arrivedAt)
        {
            // Exactly 30 000 ms still passes, and a negative gap, where arrival comes before
            // finish, also counts as fresh.
            return arrivedAt - finishedAt <= TimeSpan.FromMilliseconds(30_000);
        }

        /// <summary>提示文案。</summary>
        public static string Message(string term)
        {
            return L.T("{0}已加入词典", L.Quoted(DisplayTerm(term)));
        }

        public static string UndoneMessage => L.T("已撤销");
    }
}
