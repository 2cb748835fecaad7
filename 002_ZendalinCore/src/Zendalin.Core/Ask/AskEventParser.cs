/*
 * Turns one server-sent event into a typed Ask value by switching on the event name and reading
 * fields from the event's JSON data object. Parse returns object?, so the caller tells results
 * apart by event name, and four events yield a bare string. The small Get helpers turn a missing
 * or mistyped field into null, an empty string or false. Bad JSON, a non-object payload or an
 * unknown event name yields null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Zendalin.Core.Sse;

namespace Zendalin.Core.Ask
{
    /// <summary>
    /// Ask SSE 适配层：把 SSE 帧按 event 名解析成强类型。JSON 形状与 InterviewEventParser 类似但字段不同 — Ask
    /// 是 STT + LLM + web_search，事件是 transcription / answer_chunk / answer / variants / hint / effort_decided /
    /// search_status / need_screen / quota / error，对应 backend src/routes/ask.ts SSEFrame 类型安全集合。
    ///
    /// JSON 容错策略：和 InterviewEventParser 一致 — 缺字段返回 null/默认值，未知 event 返回 null（向前兼容）。
    /// </summary>
    public static class AskEventParser
    {
        public static object? Parse(SseEvent e)
        {
            // An event with no name is dropped before any JSON work and gets the same null as an
            // unknown name.
            if (e.Event.Length == 0) return null;

            JsonElement root;
            // Declared outside the try so that the using block below can dispose the parsed
            // document after the switch has run.
            JsonDocument? doc = null;
            try
            {
                doc = JsonDocument.Parse(e.Data);
                root = doc.RootElement;
            }
            catch (JsonException)
            {
                doc?.Dispose();
                return null;
            }

            // Every read from root must happen inside this block, because the element is only
            // usable while the document is undisposed.
            using (doc)
            {
                // An array or a bare number as data is rejected, because every branch reads named
                // properties.
                if (root.ValueKind != JsonValueKind.Object) return null;

                // The answer_chunk, hint, effort_decided and search_status events all come back as
                // string. A missing field gives null, which the caller cannot tell apart from an
                // unknown event. An error without an int32 status gets 500.
                return e.Event switch
                {
                    "transcription" => new AskTranscription(
                        GetStrOrEmpty(root, "text"),
                        GetStrOrEmpty(root, "mode"),
                        GetStr(root, "taskLabel"),
                        GetBool(root, "presentInHud")),
                    "answer_chunk" => GetStr(root, "delta"),
                    "answer" => new AskAnswer(
                        GetStrOrEmpty(root, "text"),
                        GetInt(root, "webSearchCalls"),
                        GetInt(root, "transcribeMs"),
                        GetInt(root, "respondMs"),
                        GetInt(root, "totalMs"),
                        GetStr(root, "snippetName"),
                        GetStr(root, "responseId"))
                    {
                        KbSources = ParseKbSources(root),
                    },
                    "variants" => ParseVariants(root),
                    "hint" => GetStr(root, "text"),
                    "effort_decided" => GetStr(root, "effort"),
                    "search_status" => GetStr(root, "label"),
                    "need_screen" => new AskNeedScreen(),
                    "quota" => new AskQuotaEvent(
                        GetStrOrEmpty(root, "tier"),
                        GetInt(root, "daily_remaining"),
                        GetInt(root, "daily_limit"),
                        GetStr(root, "daily_reset_at"),
                        GetInt(root, "weekly_remaining"),
                        GetInt(root, "weekly_limit"),
                        GetStr(root, "weekly_reset_at"))
                    {
                        Unlimited = GetBool(root, "unlimited"),
                    },
                    "error" => new AskStreamError(
                        GetStrOrEmpty(root, "code"),
                        GetStrOrEmpty(root, "message"),
                        GetInt(root, "status") ?? 500,
                        GetStr(root, "lang")),
                    _ => null,
                };
            }
        }

        private static List<AskVariant>? ParseVariants(JsonElement r)
        {
            // Unlike kbSources, a missing or non-array variants field gives null rather than an
            // empty list.
            if (!r.TryGetProperty("variants", out var arr)
                || arr.ValueKind != JsonValueKind.Array) return null;
            var list = new List<AskVariant>();
            foreach (var item in arr.EnumerateArray())
            {
                // Non-object entries are skipped, so for [{"label":"a"}, 3] the result is one
                // variant with Label "a" and Text "".
                if (item.ValueKind != JsonValueKind.Object) continue;
                list.Add(new AskVariant(
                    Label: GetStrOrEmpty(item, "label"),
                    Text: GetStrOrEmpty(item, "text")));
            }
            return list;
        }

        /// <summary>
        /// Ask 终稿的 KB 命中项。后端契约里这个字段是可选的（没命中时整块省略）
        /// — 缺失/非数组/全是脏数据都统一回落成空列表，调用方只需要处理「有没有」一种情况。
        /// </summary>
        internal static IReadOnlyList<AskKbSource> ParseKbSources(JsonElement r)
        {
            if (!r.TryGetProperty("kbSources", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<AskKbSource>();
            }
            var list = new List<AskKbSource>();
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Titles are trimmed before the emptiness check, so a title of only spaces drops
                // the whole entry. The itemId and snippet fields may still come back empty.
                var title = GetStr(item, "title")?.Trim();
                if (string.IsNullOrEmpty(title)) continue;
                list.Add(new AskKbSource(
                    ItemId: GetStrOrEmpty(item, "itemId"),
                    Title: title,
                    Snippet: GetStrOrEmpty(item, "snippet")));
            }
            return list;
        }

        private static string GetStrOrEmpty(JsonElement o, string key)
            => GetStr(o, key) ?? "";

        private static string? GetStr(JsonElement o, string key)
            => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;

        /// <summary>
        /// A number that does not fit Int32, such as 1.5 or 3000000000, gives null, and so does a
        /// numeric string.
        /// </summary>
        private static int? GetInt(JsonElement o, string key)
            => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
                ? i : null;

        /// <summary>
        /// Only the JSON literal true counts, and false, a missing key or the string "true" all
        /// give false.
        /// </summary>
        private static bool GetBool(JsonElement o, string key)
            => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
    }
}
