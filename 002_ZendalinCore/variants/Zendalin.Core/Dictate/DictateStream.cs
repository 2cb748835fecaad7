/*
 * Turns dictation SSE events into typed values and decides whether a streamed result goes to a
 * card. Parse filters by event name, parses the JSON data once, and reads fields through Js, Jn
 * and Jb, which return null or false instead of throwing on missing or mistyped fields. Quota
 * builds a snapshot only from the result event's own quota object.
 */
using System.Text.Json;
using Zendalin.Core.Ask;
using Zendalin.Core.Input;
using Zendalin.Core.Sse;

namespace Zendalin.Core.Dictate;

// 对应 packages/shared/src/dictate.ts：SSE 事件 → 观察状态，以及流式结果是否走卡片
// 配额以结果为准——只从响应事件的 quota 字段解析，不解析响应头
public static class DictateStream
{
    // 录音开始时与当下的光标状态都是 None，才把流式结果放进卡片
    public static async Task<bool> StreamsToCardAsync(ResultCaret? recordedCaret, Func<Task<ResultCaret>> nowCaret)
    {
        // A null recorded caret is compared as the enum's default value; nowCaret is awaited only
        // when this first check passes.
        if (recordedCaret.GetValueOrDefault() != ResultCaret.None)
        {
            return false;
        }
        return await nowCaret().ConfigureAwait(false) == ResultCaret.None;
    }

    // 把一条 SSE 事件翻译成它意味着什么；意味不明的一律 null（丢弃）
    //   chunk → string（流式增量，空串为 null）
    //   result → DictateResult（没有 text 则为 null）
    //   error → AskStreamError
    // JSON 解析失败时返回 null
    public static object? Parse(SseEvent e, string? fallbackRequestId)
    {
        // Unknown event names are dropped before any JSON work.
        if (e.Event != "chunk" && e.Event != "result" && e.Event != "error")
        {
            return null;
        }
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(e.Data);
        }
        catch (JsonException)
        {
            return null;
        }
        // The document is disposed on every return path; only strings and numbers read out of it
        // are returned.
        using (doc)
        {
            JsonElement d = doc.RootElement;
            // A root that is an array, string or number would make TryGetProperty throw, so it
            // yields null here.
            if (d.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            switch (e.Event)
            {
                case "chunk":
                    {
                        string? delta = Js(d, "delta");
                        return delta is { Length: > 0 } ? delta : null;
                    }
                case "result":
                    {
                        string? text = Js(d, "text");
                        // Only a missing or non-string text drops the event; an empty string still
                        // produces a result.
                        if (text is null)
                        {
                            return null;
                        }
                        return new DictateResult(text, new DictateTiming(Jn(d, "asrMs"), Jn(d, "polishMs"), Jn(d, "totalMs")), Quota(d))
                        {
                            // The event's own requestId wins; the caller's fallback is used only
                            // when it is absent or not a string.
                            RequestId = Js(d, "requestId") ?? fallbackRequestId,
                            SnippetName = Js(d, "snippetName"),
                            NotEdit = Jb(d, "notEdit"),
                            Truncated = Jb(d, "truncated"),
                        };
                    }
                default:
                    {
                        // A missing code or message becomes an empty string, and a missing or
                        // invalid status becomes 500.
                        return new AskStreamError(
                            Js(d, "code") ?? "",
                            Js(d, "message") ?? "",
                            Jn(d, "status") ?? 500,
                            Js(d, "lang"));
                    }
            }
        }
    }

    // 响应事件带的 quota 快照；没有 quota 对象则为 null
    private static QuotaHeaderSnapshot? Quota(JsonElement d)
    {
        if (!d.TryGetProperty("quota", out JsonElement q) || q.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // unlimited counts only as the JSON literal true; a string "true" or the number 1 leaves
        // it false.
        return QuotaHeaderSnapshot.FromAskEvent(new AskQuotaEvent(
            Js(q, "tier") ?? "",
            Jn(q, "daily_remaining"),
            Jn(q, "daily_limit"),
            Js(q, "daily_reset_at"),
            Jn(q, "weekly_remaining"),
            Jn(q, "weekly_limit"),
            Js(q, "weekly_reset_at"))
        {
            Unlimited = q.TryGetProperty("unlimited", out JsonElement u) && u.ValueKind == JsonValueKind.True,
        });
    }

    private static string? Js(JsonElement d, string name)
    {
        if (!d.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return v.GetString();
    }

    // 非负整数；不是 ≥0 的整数时为 null
    private static int? Jn(JsonElement d, string name)
    {
        // TryGetInt32 fails for fractions and values beyond int range, so 1.5 gives null, as does
        // -3.
        if (!d.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int n) || n < 0)
        {
            return null;
        }
        return n;
    }

    /// <summary>
    /// Only literal true or a number equal to 1 counts; a string "1" or false gives false.
    /// </summary>
    private static bool Jb(JsonElement d, string name)
    {
        if (!d.TryGetProperty(name, out JsonElement v))
        {
            return false;
        }
        if (v.ValueKind == JsonValueKind.True)
        {
            return true;
        }
        // 对 node `notEdit === 1` 的镜像：恒等比较，1.5 不算
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) && n == 1;
    }
}
