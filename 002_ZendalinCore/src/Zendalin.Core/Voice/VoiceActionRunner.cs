/*
 * Runs one agent round's actions one at a time behind a single-slot semaphore. Each call snapshots
 * the round counter before queueing, and BeginRound increments that counter. A call whose snapshot
 * is stale, or whose lifetime token is canceled, skips its action or drops its result. When a
 * clear, send or insert fails, the round is recorded in mutationRefusedAt, and later mutations in
 * that round are skipped.
 */
using Zendalin.Core.Input;

namespace Zendalin.Core.Voice;

/// <summary>
/// Agent 单轮产物的执行器：
/// - **串行**——同一时刻只执行一条动作。
/// - **丢弃语义**：<see cref="BeginRound"/> 递增代号；代号变化或 `lifetime` 取消后，
///   排队中的动作开跑即跳过，执行中的动作结果不再投递。
/// - 修改类动作（清空 / 发送 / 插入）未能落地时发 <see cref="MutationRefused"/>；
///   插入未成功时把正文作为卡片交给宿主。
/// </summary>
public sealed class VoiceActionRunner
{
    public event Action<string>? Card;

    public event Action<IReadOnlyList<string>?>? Options;

    public event Action<string>? Text;

    /// <summary>修改类动作未能落地（清空 / 发送失败、正文为空、执行异常）时触发。</summary>
    public event Action? MutationRefused;

    public event Action? SendRequested;

    private readonly IVoiceActionOutput output;
    private readonly Func<string, CancellationToken, Task<string>> snippet;
    private readonly CancellationToken lifetime;
    private readonly SemaphoreSlim gate = new(1, 1);
    private int generation;
    /// <summary>
    /// The field starts at -1 so it matches no round while the counter begins at 0.
    /// </summary>
    private int mutationRefusedAt = -1; // 已触发过 MutationRefused 的代号（去重）

    public VoiceActionRunner(IVoiceActionOutput output, Func<string, CancellationToken, Task<string>> snippet,
        CancellationToken lifetime)
    {
        this.output = output;
        this.snippet = snippet;
        this.lifetime = lifetime;
    }

    /// <summary>开始新一轮——废弃前一轮排队 / 执行中的动作结果。</summary>
    public void BeginRound() => Interlocked.Increment(ref generation);

    /// <summary>执行一条动作。</summary>
    public async Task HandleAsync(VoiceAction action)
    {
        // The round is read before waiting on the gate, so an action queued before BeginRound
        // counts as stale even if it runs later.
        var myGen = Volatile.Read(ref generation);
        bool IsCurrent() => !lifetime.IsCancellationRequested && myGen == Volatile.Read(ref generation);

        // The wait sits outside try, so a cancellation here reaches the caller, and finally does
        // not release a slot that was never taken.
        await gate.WaitAsync(lifetime);
        try
        {
            // 排队期间若已被废弃 / 会话死亡 → 跳过。
            if (!IsCurrent())
                return;
            switch (action.Kind)
            {
                case "copyBlock":
                    Card?.Invoke(action.Text);
                    break;
                case "text":
                    Text?.Invoke(action.Text);
                    break;
                case "optionsPending":
                    // Null marks the options as still pending, unlike the empty list sent when a
                    // final options action carries none.
                    Options?.Invoke(null);
                    break;
                case "options":
                    Options?.Invoke(action.Options ?? Array.Empty<string>());
                    break;
                default:
                    if (Volatile.Read(ref mutationRefusedAt) == myGen) break; // 本轮已拒绝过一次
                    bool mutated;
                    if (action.Kind == "clearInput")
                    {
                        mutated = await output.ClearAsync(action.Before, action.After, lifetime);
                        // A refusal is reported only while the round is still current, so a failed
                        // clear from a stale round stays silent.
                        if (IsCurrent() && !mutated)
                        {
                            Volatile.Write(ref mutationRefusedAt, myGen);
                            MutationRefused?.Invoke();
                        }
                        break;
                    }
                    if (action.Kind == "send")
                    {
                        mutated = await output.SendAsync(lifetime);
                        if (IsCurrent())
                        {
                            if (mutated)
                            {
                                SendRequested?.Invoke();
                            }
                            else
                            {
                                Volatile.Write(ref mutationRefusedAt, myGen);
                                MutationRefused?.Invoke();
                            }
                        }
                        break;
                    }
                    string? body;
                    if (action.Kind == "snippet")
                    {
                        // 由宿主侧 snippet 委托解析正文。
                        body = await snippet(action.SnippetName!, lifetime);
                    }
                    else
                    {
                        body = action.Text;
                    }
                    // This is checked after the snippet await, because a new round may have begun
                    // while the body was being resolved.
                    if (!IsCurrent()) break;
                    // An empty body, for example a snippet delegate returning "", refuses the
                    // mutation without calling InsertAsync.
                    if (string.IsNullOrEmpty(body))
                    {
                        Volatile.Write(ref mutationRefusedAt, myGen);
                        MutationRefused?.Invoke(); // 无正文可插入
                        break;
                    }
                    var outcome = await output.InsertAsync(body, lifetime);
                    if (!IsCurrent()) break;
                    // Any outcome other than the enum's default counts as not inserted. The round
                    // is marked refused, but the text is shown as a card instead of raising
                    // MutationRefused.
                    if (outcome != default(TextDeliveryOutcome))
                    {
                        Volatile.Write(ref mutationRefusedAt, myGen);
                        Card?.Invoke(body); // 未插入成功 → 以卡片呈现正文
                    }
                    break;
            }
        }
        catch (Exception) when (!lifetime.IsCancellationRequested)
        {
            // 输出失败——不向调用方抛出；代号过期的失败不再上报
            if (myGen == Volatile.Read(ref generation))
            {
                // The catch filter lets exceptions through once lifetime is canceled. Otherwise a
                // failure in the current round is swallowed and reported as a refusal.
                Volatile.Write(ref mutationRefusedAt, myGen);
                MutationRefused?.Invoke();
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
