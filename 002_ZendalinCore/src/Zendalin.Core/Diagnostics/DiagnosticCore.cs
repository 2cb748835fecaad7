/*
 * Runs a list of named async diagnostic checks and turns the results into readable text, with two
 * small helpers for network logging and startup timing. DiagnosticRunner runs the checks one at a
 * time, each under its own timeout, and turns timeouts and exceptions into Fail results.
 * DiagnosticReport counts those results by status and builds a pasteable report whose statistics
 * line reuses the summary. NetworkLog formats single-line entries and trims them to the newest
 * lines. StartupTrace derives per-phase durations from timed marks.
 */
namespace Zendalin.Core.Diagnostics;

using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>一项诊断的结论。</summary>
public sealed record DiagnosticResult(
    string Name,
    DiagnosticStatus Status,
    string Summary,
    string Detail);

/// <summary>
/// 一项诊断检查：名字 + 一个能返回 <see cref="DiagnosticResult"/> 的异步函数。
/// </summary>
public sealed record DiagnosticCheck(
    string Name,
    Func<CancellationToken, Task<DiagnosticResult>> Run);

/// <summary>
/// 把一次诊断跑出来的结论栏拼成两样东西：标题行上那句「跑完：通过 X · 失败 Y · 跳过 Z」，
/// 和整份可以贴给人看的报告文本。
/// 两者都从 <see cref="StatusLabel"/> 取标签。
/// </summary>
public static class DiagnosticReport
{
    /// <summary>把一项诊断的 <see cref="DiagnosticStatus"/> 译成给人看的一个字。</summary>
    public static string StatusLabel(DiagnosticStatus status) => status switch
    {
        DiagnosticStatus.Pass => "通过",
        DiagnosticStatus.Fail => "失败",
        _ => "跳过",
    };

    /// <summary>标题行上那一段（不带「运行中…」）。</summary>
    public static string Summarize(IReadOnlyList<DiagnosticResult> results, DateTimeOffset? ranAt)
    {
        // A null ranAt means nothing has run, so results is not read at all.
        if (ranAt is not { } at) return "还没跑过";

        // Each status is counted in its own pass; statuses Pass, Fail, Pass give pass 2, fail 1,
        // skip 0.
        var pass = results.Count(b => b.Status == DiagnosticStatus.Pass);
        var fail = results.Count(b => b.Status == DiagnosticStatus.Fail);
        var skip = results.Count(b => b.Status == DiagnosticStatus.Skip);
        // The invariant culture keeps the ':' time separator and digits the same on every locale;
        // this short form has no offset.
        var when = at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return $"{when} 跑完：通过 {pass} · 失败 {fail} · 跳过 {skip}";
    }

    /// <summary>整份可贴出去的报告文本。</summary>
    public static string Build(
        IReadOnlyList<DiagnosticResult> results,
        string version,
        DateTimeOffset? ranAt)
    {
        // The zzz offset is included so a pasted report still shows the run's time zone.
        var when = ranAt is { } at
            ? at.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) : "还没跑过";

        var sb = new StringBuilder();
        sb.AppendLine("===== Zendalin Windows 诊断结果 =====");
        sb.AppendLine($"应用版本 : {version}");
        sb.AppendLine($"运行时间 : {when}");
        sb.AppendLine($"项目统计 : {Summarize(results, ranAt)}");
        sb.AppendLine();
        foreach (var result in results)
        {
            sb.AppendLine($"--- {result.Name} [{StatusLabel(result.Status)}] ---");
            sb.AppendLine(result.Summary);
            // Fail results made without detail carry null, and this check leaves the detail block
            // out for null, empty or whitespace text.
            if (!string.IsNullOrWhiteSpace(result.Detail))
            {
                sb.AppendLine("细节：");
                sb.AppendLine(result.Detail);
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }
}

/// <summary>
/// 诊断的一遍：按顺序跑一串 <see cref="DiagnosticCheck"/>，每项单独超时。
/// 这一层只产出结论列表。
/// </summary>
public static class DiagnosticRunner
{
    /// <summary>每项诊断的默认超时。调用方要更紧/更松就自己传 <see cref="RunAllAsync"/> 的 timeout。</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// 按顺序跑一遍 <paramref name="checks"/>，返回同样顺序的结论。
    /// 单项超时 / 抛异常都转成一条 <see cref="DiagnosticStatus.Fail"/>，不向外抛——
    /// 「这一项挂了」和「没测」是两回事，要分得出来。<paramref name="ct"/> 被取消则整遍提前返回。
    /// </summary>
    public static async Task<IReadOnlyList<DiagnosticResult>> RunAllAsync(
        IReadOnlyList<DiagnosticCheck> checks,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        var effectiveTimeout = timeout ?? DefaultTimeout;
        var results = new List<DiagnosticResult>(checks.Count);
        foreach (var check in checks)
        {
            // Checked before each check, so cancelling between checks stops the pass but keeps the
            // results already gathered, and the list can be shorter than checks.
            if (ct.IsCancellationRequested) break;
            var result = await RunOneAsync(check, effectiveTimeout, ct).ConfigureAwait(false);
            // Null comes back only when the caller's token was cancelled during a check, so that
            // check gets no entry rather than a Fail.
            if (result is null) break;
            results.Add(result);
        }
        return results;
    }

    /// <summary>
    /// 跑一项诊断。返回 null 只有一种情况：外部 <paramref name="ct"/> 被取消了
    /// （调用方 Cancel 了这一遍——这不是这项诊断的结论，而是这一遍被中止）。
    /// 单项超时则是 <see cref="DiagnosticStatus.Fail"/>。
    /// </summary>
    private static async Task<DiagnosticResult?> RunOneAsync(
        DiagnosticCheck check,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The linked source fires on either the caller's token or the timeout, and using disposes
        // it and its timer once this check ends.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        try
        {
            // An OperationCanceledException counts as the caller stopping only when ct itself is
            // cancelled; any other one is reported as a timeout.
            var result = await check.Run(linked.Token).ConfigureAwait(false);
            return result ?? Fail(check.Name, "诊断项没有返回结果");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // 调用方要这一遍停了；这一项没有结论可给。
            return null;
        }
        catch (OperationCanceledException)
        {
            // The 0.# format drops a trailing zero, so 15 seconds shows as 15 and 2.5 seconds as
            // 2.5.
            return Fail(check.Name, $"超时（{timeout.TotalSeconds:0.#} 秒）");
        }
        catch (Exception e)
        {
            return Fail(check.Name, "执行出错", $"{e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }
    }

    private static DiagnosticResult Fail(string name, string summary, string? detail = null)
        => new(name, DiagnosticStatus.Fail, summary, detail!);
}

/// <summary>
/// 网络诊断的一行：<c>NET: &lt;对谁&gt; retry reason=&lt;原因&gt; delayMs=&lt;ms&gt;</c>。
/// 原因名用 <see cref="NetworkRetryPolicy.WireName"/>。
/// </summary>
public static class NetworkLog
{
    /// <summary>诊断会话网络记录文件的名字。</summary>
    public const string FileName = "network.log";

    /// <summary>这个文件最多留最近多少行。</summary>
    public const int MaxLines = 200;

    /// <summary>
    /// Formatting is invariant, so delayMs 500 prints as 500 with no locale grouping.
    /// </summary>
    public static string RetryLine(string label, NetworkRetryPolicy.Failure failure, int delayMs)
        => string.Create(CultureInfo.InvariantCulture,
            $"NET: {label} retry reason={NetworkRetryPolicy.WireName(failure)} delayMs={delayMs}");

    /// <summary><c>2026-07-24 21:03:11  NET: …</c>。时间戳在这里拼，内容回车换行压成空格。</summary>
    public static string Format(DateTimeOffset at, string line)
        => at.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
            + "  " + Flatten(line);

    /// <summary>
    /// 把一行记录接到已有的行后面、只留最近 <see cref="MaxLines"/> 行。
    /// 纯函数：读写文件那一侧在外面。
    /// </summary>
    public static IReadOnlyList<string> Append(IReadOnlyList<string> existing, string line)
    {
        var lines = new List<string>(existing) { line };
        // With 200 existing lines the list reaches 201, and Slice(1, 200) drops only the oldest
        // line.
        return lines.Count <= MaxLines ? lines : lines.Slice(lines.Count - MaxLines, MaxLines);
    }

    /// <summary>
    /// Each CR and LF becomes its own space before trimming, so a\r\nb turns into a, two spaces, b.
    /// </summary>
    private static string Flatten(string s) => s.Replace('\r', ' ').Replace('\n', ' ').Trim();
}

/// <summary>
/// 启动时分阶段计时：构造时刻记为「0ms」，之后每个阶段落一根点。
/// 两个数字要分开看：<see cref="TotalMs"/> 相对构造时刻（= 用户真正等了多久），
/// <see cref="Steps"/> 是每段自己花掉的。
/// </summary>
public sealed class StartupTrace
{
    private readonly long startedAt;
    private readonly Func<long> now;
    private readonly List<(string Label, long AtMs)> points = new();

    /// <summary>
    /// <paramref name="now"/> 是当前时刻（毫秒），默认拿系统启动以来的时间。
    /// </summary>
    public StartupTrace(Func<long>? now = null)
    {
        // TickCount64 counts milliseconds since system start and is unaffected by wall-clock
        // changes; a supplied clock replaces it.
        this.now = now ?? (() => Environment.TickCount64);
        // The start is read once, and every mark is an offset from it, so the first step includes
        // the time before the first Mark.
        startedAt = this.now();
    }

    /// <summary>落一个点，<paramref name="label"/> 写这段收尾的工作。</summary>
    public void Mark(string label) => points.Add((label, now() - startedAt));

    /// <summary>从构造到最后一个点，毫秒。没落过点是 0。</summary>
    public long TotalMs => points.Count == 0 ? 0 : points[^1].AtMs;

    /// <summary>每个阶段自己花掉的毫秒。</summary>
    public IReadOnlyList<(string Label, long Ms)> Steps()
    {
        // Each step is the difference from the previous point, starting at zero; marks at 120, 300
        // and 310 ms give steps of 120, 180 and 10, and a TotalMs of 310.
        var steps = new List<(string, long)>(points.Count);
        long previous = 0;
        foreach (var (label, atMs) in points)
        {
            steps.Add((label, atMs - previous));
            previous = atMs;
        }
        return steps;
    }

    /// <summary>一段给人看的摘要：总毫秒数和最慢的三段。</summary>
    public string Describe()
    {
        if (points.Count == 0) return "（没有记录）";
        // OrderByDescending is stable, so tied steps keep mark order, and with fewer than three
        // points Take returns all of them.
        var slowest = Steps().OrderByDescending(s => s.Ms).Take(3)
            .Select(s => $"{s.Label} {s.Ms}ms");
        return $"共 {TotalMs}ms；最慢：{string.Join("、", slowest)}";
    }
}
