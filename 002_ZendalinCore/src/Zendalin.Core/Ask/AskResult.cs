/*
 * Holds the folded outcome of an Ask request, plus the optional handlers a caller can set for
 * streamed events.
 */
using System;
using System.Collections.Generic;

namespace Zendalin.Core.Ask
{
    /// <summary>Ask 终稿折叠结果：非流式返回值；流式 done event 同义化。</summary>
    public sealed record AskResult(
        AskAnswer Answer,
        IReadOnlyList<AskVariant> Variants,
        string? Hint,
        AskQuotaEvent? Quota,
        bool NeedsScreen)
    {
        /// <summary>
        /// Init-only and separate from the positional fields, so a result can be built without a
        /// transcription.
        /// </summary>
        public AskTranscription? Transcription { get; init; }

        public string? RequestId { get; init; }
    }

    /// <summary>
    /// 回调集合 — Streaming 用 OnAnswerChunk 累积 delta；Non-streaming 流程可全 noop。
    /// </summary>
    public sealed record AskCallbacks
    {
        /// <summary>
        /// Every handler is nullable, so a caller sets only the ones it needs.
        /// </summary>
        public Action<AskTranscription>? OnTranscription { get; init; }

        public Action<string>? OnAnswerChunk { get; init; }

        public Action<string>? OnEffortDecided { get; init; }

        public Action<string>? OnSearchStatus { get; init; }
    }
}
