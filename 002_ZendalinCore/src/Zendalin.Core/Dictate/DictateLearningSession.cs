/*
 * Watches a text box after dictated text is inserted and reports how the user edited that segment.
 * Begin cancels any earlier round, stores a new Lifetime in the shared active field and runs
 * RunAsync on the thread pool. RunAsync alternates WaitBoundaryAsync and read, feeding each read
 * to DictateObservationWindow, which locates the inserted segment once and then tracks its edited
 * form. When the loop ends, the window's outcome, with DictateRewriteGuard's rewrite flag, goes to
 * the emitter, and a returned line raises Learned if it passes DictLearnNotice.IsFresh. Stop and
 * NotifyEnterPressed act only on whichever Lifetime is currently stored in active.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Zendalin.Core.Dictate
{
    /// <summary>
    /// 听写落地后的本轮自学习会话。
    ///
    /// Begin 记下刚插入的正文及其前后上下文，开一个最长 180 秒的观察窗口：
    /// 每 0.75 秒（或 Enter 到来时）读一次输入框，「前文 + 插入串 + 后文」
    /// 整段精确匹配后开始记录用户改动过的版本。Enter、输入框清空、读不到、
    /// 正文 15 秒未变或 180 秒到期都结束窗口，完成形走 DictateLearningOutcome
    /// 发出去。
    ///
    /// 任何失败都静默降级：不改变现有听写路径，不阻塞插入和发送，不弹窗。
    /// </summary>
    public sealed class DictateLearningSession
    {
        /// <summary>
        /// Fallback emitter, used when Begin gets no emitForRound. A non-null string it returns is
        /// the line passed to Learned.
        /// </summary>
        private Func<DictateLearningOutcome, Task<string> > emit;

        private readonly Func<DateTimeOffset> now;
        private readonly Func<TimeSpan, CancellationToken, Task> delay;
        /// <summary>
        /// Backing delegate for Learned, changed only through the compare-and-swap accessors below.
        /// </summary>
        private Action<string> learned;

        public DictateLearningSession(
            Func<DictateLearningOutcome, Task<string> > emit,
            Func<DateTimeOffset> now = null,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            this.emit = emit;
            this.now = now ?? (() => DateTimeOffset.UtcNow);
            // All timing goes through now and delay: the 180 s limit, the 15 s stability rule, the
            // 0.75 s tick and the freshness check.
            this.delay = delay ?? Task.Delay;
        }

        public event Action<string> Learned
        {
            // Retries until no concurrent add or remove replaced the delegate between the read and
            // the swap, so no subscriber is lost.
            add { Action<string> seen, next; do { seen = learned; next = (Action<string>)Delegate.Combine(seen, value); } while (Interlocked.CompareExchange(ref learned, next, seen) != seen); }
            remove { Action<string> seen, next; do { seen = learned; next = (Action<string>)Delegate.Remove(seen, value); } while (Interlocked.CompareExchange(ref learned, next, seen) != seen); }
        }

        // 两个取消途径分开：Stop() 取消窗口内的轮询（reason 记 superseded），
        // NotifyEnterPressed 完成异步等待（sent）。
        private Lifetime active;
        /// <summary>
        /// 一轮听写会话的取消标记与 Enter 信号。
        /// </summary>
        private sealed class Lifetime
        {
            /// <summary>
            /// Cancelled by Stop and disposed by RunAsync when its round ends.
            /// </summary>
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            /// <summary>
            /// Continuations run asynchronously, so TrySetResult in NotifyEnterPressed does not run
            /// the polling loop on the caller's thread.
            /// </summary>
            public readonly TaskCompletionSource EnterPressed = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// 终止当前在观察的会话。无会话时无副作用。
        /// </summary>
        public void Stop()
        {
            // Detaching before cancelling means later Stop or NotifyEnterPressed calls cannot
            // reach this round. The source may already be disposed if RunAsync has just finished.
            try { Interlocked.Exchange(ref active, null)?.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { /* 取消竞态：会话已自行释放 */ }
        }

        /// <summary>
        /// 发送键 = Enter 的完成信号。
        /// </summary>
        public void NotifyEnterPressed()
        {
            // TrySetResult makes repeated presses harmless. With no active round this does
            // nothing.
            Volatile.Read(ref active)?.EnterPressed.TrySetResult();
        }

        /// <summary>
        /// 开始一轮本会话的自学习观察。调用方丢弃返回的任务（请求主路径不等）。
        /// 读取抛出的异常都当「读不到」静默收束。
        ///
        /// <paramref name="readFinal"/> 是读不到正文时的最终回读：读得到非空
        /// 文本就再登记一次观察，再结束窗口。
        /// </summary>
        public Task Begin(
            string requestId,
            string inserted,
            string before,
            string after,
            Func<CancellationToken, Task<string> > read,
            Func<DictateLearningOutcome, Task<string> > emitForRound = null,
            Func<CancellationToken, Task<string> > readFinal = null)
        {
            // An earlier round still polling hits its cancellation at its next check and ends as
            // superseded.
            Stop();
            var session = new Lifetime();
            active = session;

            // The caller gets control back at once. The returned task completes only after emit
            // and the Learned callback.
            return Task.Run(() => RunAsync(session, requestId, inserted, before, after,
                read, emitForRound, readFinal));
        }

        /// <summary>等 0.75 秒或 Enter，先到者为准。返回 Enter 是否已按下。</summary>
        private async Task<bool> WaitBoundaryAsync(Lifetime session)
        {
            CancellationToken token = session.Cancellation.Token;
            // If Enter already happened, no delay is started and the loop proceeds straight to the
            // read.
            if (!session.EnterPressed.Task.IsCompleted)
            {
                // A linked source lets the tick be cancelled on its own without cancelling the
                // whole round.
                using (CancellationTokenSource pause = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    Task tick = delay(TimeSpan.FromMilliseconds(750), pause.Token);
                    Task first = await Task.WhenAny(tick, session.EnterPressed.Task).ConfigureAwait(false);
                    // Stop during the delay completes tick as cancelled without throwing; the
                    // check after this block then throws.
                    if (first != tick)
                    {
                        pause.Cancel();
                    }
                }
            }
            token.ThrowIfCancellationRequested();
            // Reports Enter even when the tick won the race but Enter arrived just after.
            return session.EnterPressed.Task.IsCompleted;
        }

        private async Task RunAsync(
            Lifetime session,
            string requestId,
            string inserted,
            string before,
            string after,
            Func<CancellationToken, Task<string> > read,
            Func<DictateLearningOutcome, Task<string> > emitFn,
            Func<CancellationToken, Task<string> > readFinal)
        {
            CancellationTokenSource cancellation = session.Cancellation;
            var window = new DictateObservationWindow(inserted, before, after);
            // Stays timeout when the 180 s limit, the 15 s stability rule or the round cap ends
            // the loop.
            String reason = "timeout";
            DateTimeOffset start = now();
            DateTimeOffset stableSince = start;
            string lastText = null;
            try
            {
                // 240 rounds × 0.75 s = 180 s, so the count cap matches the time limit when every
                // wait runs a full tick.
                for (int round = 0; round < 240; round++)
                {
                    bool boundary = await WaitBoundaryAsync(session).ConfigureAwait(false);

                    // Checked after waiting and before reading, so a round that starts at or after
                    // 180 s does no read.
                    if (now() - start >= TimeSpan.FromMilliseconds(180_000))
                    {
                        break;
                    }

                    string text = await read(cancellation.Token).ConfigureAwait(false);
                    if (text == null)
                    {
                        // 取不到目标输入框正文：有最终回读就再读一次，然后收束。
                        string finalText = null;
                        if (readFinal != null)
                        {
                            finalText = await readFinal(cancellation.Token).ConfigureAwait(false);
                        }
                        if (finalText != null && !string.IsNullOrWhiteSpace(finalText))
                        {
                            // The result of this final Observe is ignored; the round ends as
                            // dismissed either way.
                            window.Observe(finalText);
                        }
                        reason = "dismissed";
                        break;
                    }
                    // The blank text is not observed, so LastText keeps the last confirmed edit.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        // 输入框清空（已发送）：目标文本完成。
                        reason = "sent";
                        break;
                    }

                    if (!window.Observe(text))
                    {
                        // 确认过目标后串不上，或前 3 次读取都没找到目标：放弃本轮。
                        if (window.Verified || round >= 3)
                        {
                            reason = "dismissed";
                            break;
                        }
                    }

                    // Enter is acted on only after this read was registered, so the text as it
                    // stood at Enter is captured.
                    if (boundary)
                    {
                        reason = "sent";
                        break;
                    }

                    // 正文连续 15 秒未变即结束窗口。
                    if (lastText != null && text != lastText)
                    {
                        stableSince = now();
                    }
                    lastText = text;
                    if (now() - stableSince >= TimeSpan.FromMilliseconds(15_000))
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Stop; anything the window saw so far can still be emitted.
                reason = "superseded";
            }
            catch
            {
                // Any other failure, including from read or readFinal, also keeps the observations
                // made so far.
                reason = "dismissed";
            }

            // Null unless the anchor was verified and the segment differs from the inserted text.
            DictateLearningOutcome outcome = window.Outcome(requestId, reason);
            if (outcome != null)
            {
                // Taken before emit, so emit latency counts against the 30 s freshness limit.
                DateTimeOffset finishedAt = now();
                try
                {
                    // The per-round emitter takes precedence over the one given to the
                    // constructor.
                    string line = await (emitFn ?? emit)(outcome).ConfigureAwait(false);
                    if (line != null && DictLearnNotice.IsFresh(finishedAt, now()))
                    {
                        learned?.Invoke(line);
                    }
                }
                catch
                {
                    // 发出与提示失败都静默降级，绝不影响主流程。
                }
            }

            // 会话结束时只释放「当前会话」自己。
            Interlocked.CompareExchange(ref active, null, session);
            // A Stop racing with this dispose meets ObjectDisposedException, which Stop catches.
            cancellation.Dispose();
        }
    }

    /// <summary>一轮观察窗口：记下插入串与两侧各最多 40 个字符的上下文，
    /// 在后续读取中跟踪用户对插入段的改动。</summary>
    public sealed class DictateObservationWindow
    {
        private readonly string before;
        private readonly string after;
        private readonly string inserted;
        private string pre;
        private string post;

        public DictateObservationWindow(string inserted, string before, string after)
        {
            // Keeps the last 40 chars: for a 55-char before this is Substring(15, 40).
            this.before = before.Length > 40
                ? before.Substring(before.Length - 40, before.Length - (before.Length - 40))
                : before;
            this.after = after.Length > 40 ? after.Substring(0, 40) : after;
            this.inserted = inserted;
            // After verification these hold the whole text before and after the inserted segment,
            // not just the 40-char context.
            pre = "";
            post = "";
            // Starting equal to inserted makes Outcome return null until a read shows a changed
            // segment.
            LastText = inserted;
        }

        /// <summary>已在某次读取中找到唯一的「前文 + 插入串 + 后文」锚点。
        /// 此后 Observe 只认相同的前后缀。</summary>
        public bool Verified { get; private set; }

        /// <summary>最近一次通过确认的插入段正文。未确认时等于插入文本。</summary>
        public string LastText { get; private set; }

        /// <summary>登记一次读取。找到锚点或前后缀仍吻合时返回 true。</summary>
        public bool Observe(string text)
        {
            // 正文上限只防内存放大。
            if (text.Length > 10000)
            {
                // After verification this counts as a mismatch, which ends the round as dismissed.
                return false;
            }
            if (!Verified)
            {
                if (inserted.Length == 0)
                {
                    // An empty insertion can never be located, so it never verifies.
                    return false;
                }
                string anchor = before + inserted + after;
                int anchorStart = -1;
                int search = 0;
                while (true)
                {
                    int found = text.IndexOf(anchor, search, StringComparison.Ordinal);
                    if (found < 0)
                    {
                        break;
                    }
                    // 上下文为空的一侧必须贴着正文边界。
                    if ((before.Length == 0 && found != 0)
                        || (after.Length == 0 && found + anchor.Length != text.Length))
                    {
                        // Advancing by one also finds overlapping occurrences.
                        search = found + 1;
                        continue;
                    }
                    if (anchorStart >= 0)
                    {
                        // 第二处精确匹配 = 歧义，不确认。
                        return false;
                    }
                    anchorStart = found;
                    search = found + 1;
                }
                if (anchorStart < 0)
                {
                    return false;
                }
                // Example: text "Hello world!" with before "Hello ", inserted "world", after "!"
                // gives pre "Hello " and post "!".
                int insertedStart = anchorStart + before.Length;
                pre = text.Substring(0, insertedStart);
                post = text.Substring(insertedStart + inserted.Length);
                Verified = true;
                return true;
            }

            // Example: with pre "Hello " and post "!", the later read "Hello there!" sets LastText
            // to "there". The length check rejects text where pre and post would overlap, such as
            // pre "ab", post "ba" and text "aba".
            if (!text.StartsWith(pre, StringComparison.Ordinal)
                || !text.EndsWith(post, StringComparison.Ordinal)
                || text.Length < pre.Length + post.Length)
            {
                return false;
            }
            LastText = text.Substring(pre.Length, text.Length - pre.Length - post.Length);
            return true;
        }

        /// <summary>
        /// 收束出要上报的结果。确认过锚点（Verified）且用户确实改动过
        /// （LastText != 插入文本）才产出。
        /// </summary>
        public DictateLearningOutcome Outcome(string requestId, string reason)
        {
            if (!Verified || LastText == inserted)
            {
                return null;
            }
            // WindowComplete is always true here, and Rewrite is true or null, never false, so a
            // non-rewrite is left out of the JSON.
            return new DictateLearningOutcome(
                requestId,
                reason,
                true,
                LastText,
                DictateRewriteGuard.IsRewrite(inserted, LastText) ? true : null);
        }
    }

    /// <summary>
    /// 本轮自学习会话的结果记录。
    /// - CaptureReason   sent / dismissed / timeout / superseded
    /// - FinalText       用户改动后的插入段正文
    /// - Rewrite         插入段被整段改写时为 true，否则不写出
    /// - Account         由调用方按需填写，为空时不写出
    /// </summary>
    public sealed record DictateLearningOutcome(
        string RequestId,
        string CaptureReason,
        bool WindowComplete,
        string FinalText,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Rewrite = null)
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Account { get; init; }
    }

    /// <summary>判断用户是否把插入段整段改写。</summary>
    public static class DictateRewriteGuard
    {
        /// <summary>刚插入的文本 vs 用户改动后的文本：仅比较 Unicode 标量序列。</summary>
        public static bool IsRewrite(string inserted, string final)
        {
            int insertedCount = ScalarCount(inserted);
            if (insertedCount == 0)
            {
                return false;
            }
            // Final text under 20% of the inserted length counts as a rewrite: 10 inserted scalars
            // against 1 final gives 100 < 200.
            if (ScalarCount(final) * 100 < insertedCount * 20)
            {
                return true;
            }
            // Each side is capped at its first 1 000 scalars, bounding the dynamic program at 1
            // 000 × 1 000 steps.
            var a = BoundedScalars(inserted);
            var b = BoundedScalars(final);
            if (a.Length == 0)
            {
                return false;
            }
            int common = LongestCommonSubsequence(a, b);
            int removed = a.Length - common;
            int added = b.Length - common;
            // A rewrite means more than half of the inserted scalars were removed, or removals
            // plus additions exceed twice its length. Example: "abcd" to "abxy" keeps 2, removes
            // 2, adds 2, so no; "abcd" to "axyz" removes 3, so 300 > 200 and it is a rewrite.
            return removed * 100 > a.Length * 50
                || (removed + added) * 100 > a.Length * 200;
        }

        private static int[] BoundedScalars(string text)
        {
            const int max = 1_000;
            var values = new System.Collections.Generic.List<int>(
                Math.Min(text.Length, max));
            foreach (System.Text.Rune rune in text.EnumerateRunes())
            {
                if (values.Count == max)
                {
                    break;
                }
                values.Add(rune.Value);
            }
            return values.ToArray();
        }

        /// <summary>
        /// 两段标量序列的最长公共子序列长度。先剥掉公共前后缀，
        /// 再对中间段做动态规划。
        /// </summary>
        public static int LongestCommonSubsequence(int[] a, int[] b)
        {
            int prefix = 0;
            // Shared prefix and suffix always belong to an LCS, so stripping them shrinks the
            // table without changing the result.
            while (prefix < a.Length && prefix < b.Length && a[prefix] == b[prefix])
            {
                prefix += 1;
            }
            int aEnd = a.Length;
            int bEnd = b.Length;
            while (aEnd > prefix && bEnd > prefix && a[aEnd - 1] == b[bEnd - 1])
            {
                aEnd -= 1;
                bEnd -= 1;
            }
            // A single row suffices: dp[j + 1] holds the best length for the current row prefix,
            // and dp[0] stays 0.
            int[] dp = new int[bEnd - prefix + 1];
            for (int i = prefix; i < aEnd; i++)
            {
                int diagonal = 0;
                for (int j = 0; j < bEnd - prefix; j++)
                {
                    // above is the previous row's value at j + 1, and it becomes the diagonal for
                    // the next column.
                    int above = dp[j + 1];
                    dp[j + 1] = a[i] == b[prefix + j] ? diagonal + 1 : Math.Max(above, dp[j]);
                    diagonal = above;
                }
            }
            // Example: [1,2,3,4] against [1,5,3,4] strips prefix 1 and suffix 2, then the middle
            // [2] against [5] gives 0, so the result is 3.
            return prefix + (a.Length - aEnd) + dp[bEnd - prefix];
        }

        /// <summary>Unicode 标量数。</summary>
        private static int ScalarCount(string text)
        {
            return System.Linq.Enumerable.Count(text.EnumerateRunes());
        }
    }
}
