/*
 * Builds the diagnostics page's list of checks, and implements each check as a function of the
 * shared AppServices that returns a DiagnosticResult: a title, a Pass, Fail or Skip status, a
 * one-line summary and a multi-line facts text. Most checks only read telemetry that other
 * services have already recorded, such as the last error, last byte count or last delivery
 * outcome, and turn it into a verdict through an ordered chain of conditions. A few checks act for
 * real: a write probe, a DPAPI round trip on a temp file, HTTP calls, a screenshot, a 500 ms
 * recording and an echo tone. Truncate, Describe and TryDelete are shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.App;
using Zendalin.Core;
using Zendalin.Core.Audio;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.Dictate;
using Zendalin.Core.Input;
using Zendalin.Platform;

namespace Zendalin.App;

/// <summary>
/// 「诊断」页各项检测。
/// </summary>
internal static class DiagnosticChecks
{
    /// <summary>
    /// 文本框一次最多显示多少字符。
    /// </summary>
    private const int DisplayLimit = 32_000;

    /// <summary>
    /// Synchronous checks are wrapped in Task.FromResult and ignore the token; only the network,
    /// screenshot and audio checks use it. The list puts 音频采集 ahead of 听写自检. The self-test records
    /// through the same services.Capture object whose last-capture figures the earlier entry
    /// reports, so running it replaces those figures.
    /// </summary>
    public static IReadOnlyList<DiagnosticCheck> CreateChecks(AppServices services, double dpiScale)
    {
        return
        [
            new DiagnosticCheck("运行环境", _ => Task.FromResult(EnvironmentCheck(dpiScale))),
            new DiagnosticCheck("存储目录", _ => Task.FromResult(StorageCheck())),
            new DiagnosticCheck("DPAPI 往返", _ => Task.FromResult(DpapiRoundTrip())),
            new DiagnosticCheck("后端连通", cancellation => BackendReach(services, cancellation)),
            new DiagnosticCheck("登录态", _ => Task.FromResult(LoginState(services))),
            new DiagnosticCheck("配额拉取", cancellation => QuotaOnce(services, cancellation)),
            new DiagnosticCheck("全局热键", _ => Task.FromResult(HotkeyListener(services))),
            new DiagnosticCheck("截屏上下文", cancellation => ScreenCapture(services, cancellation)),
            new DiagnosticCheck("音频采集", _ => Task.FromResult(AudioCapture(services))),
            new DiagnosticCheck("UIA 读上下文", _ => Task.FromResult(UiaRead(services))),
            new DiagnosticCheck("文本注入", _ => Task.FromResult(TextDelivery(services))),
            new DiagnosticCheck("历史落盘", _ => Task.FromResult(HistoryPersistence(services))),
            new DiagnosticCheck("系统静音", _ => Task.FromResult(SystemMute(services))),
            new DiagnosticCheck("小Ni 会话", _ => Task.FromResult(VoiceSession(services))),
            new DiagnosticCheck("听写自检", cancellation => DictationSelfTest(services, cancellation)),
            new DiagnosticCheck("AEC 自检", cancellation => AecSelfTest(services, cancellation)),
        ];
    }

    // -- 各项检测 ----------------------------------------------------------

    private static DiagnosticResult EnvironmentCheck(double dpiScale)
    {
        // Computed once and used in both the facts list and the summary, so the two cannot
        // disagree.
        bool admin = IsRunningAsAdmin();

        var facts = new[]
        {
            "OSDescription   : " + System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            "OSVersion       : " + Environment.OSVersion.VersionString,
            $"系统架构        : {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}",
            $"进程架构        : {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}",
            $"64 位操作系统   : {Environment.Is64BitOperatingSystem}",
            $"64 位进程       : {Environment.Is64BitProcess}",
            $"以管理员运行    : {admin}",
            $"DPI 缩放        : {dpiScale:0.###}x（{dpiScale * 96:0} DPI）",
            $"Environment.Ver : {Environment.Version}",
            "FrameworkDesc   : " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            "应用版本        : " + VersionInfo.Display,
            "启动耗时        : " + Zendalin.App.App.startupTrace.Describe(),
            $"进程到代码      : {Zendalin.App.App.processStartMs}ms",
            $"CPU 核数        : {Environment.ProcessorCount}",
            "系统区域        : " + System.Globalization.CultureInfo.CurrentCulture.Name,
        };

        // This check has no Fail path: it always passes and only reports. The DPI line is derived
        // from the 96 DPI baseline. For example, dpiScale 1.5 gives "1.5x（144 DPI）" in the facts
        // and "DPI 1.5x" in the summary.
        return new DiagnosticResult(
            "运行环境",
            DiagnosticStatus.Pass,
            $"{Environment.OSVersion.Version} · {(Environment.Is64BitProcess ? "64 位" : "32 位")}进程 · "
                + $"DPI {dpiScale:0.##}x · " + (admin ? "以管理员运行" : "普通权限"),
            string.Join("\n", facts));
    }

    private static bool IsRunningAsAdmin()
    {
        // Any failure to read the current Windows identity is reported as not elevated, instead of
        // making the environment check throw.
        try
        {
            // The identity wraps an OS token handle, hence the using.
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 录音时压低的系统音量有没有还原，以及压低 / 还原与提示音留下的错误。
    /// </summary>
    private static DiagnosticResult SystemMute(AppServices services)
    {
        // Three states decide the verdict, in priority order. A recorded lower/restore error fails
        // with that error text. Otherwise, volume still lowered by this app fails. Otherwise the
        // check passes. A prompt-sound error from services.Sounds only appears in the facts and
        // never changes the status.
        var mute    = services.AudioMuter;
        var sounds  = services.Sounds;
        var lines = new[]
        {
            "当前是否被我们压低音量: " + (mute.IsMuted ? "是" : "否"),
            "压低/还原错误        : " + (mute.LastError ?? "无"),
            "提示音错误        : " + (sounds.LastError ?? "无"),
        };

        var facts = string.Join("\n", lines);

        if (mute.LastError is { } muteError)
        {
            return new DiagnosticResult("系统静音", DiagnosticStatus.Fail, muteError, facts);
        }

        return mute.IsMuted
            ? new DiagnosticResult("系统静音", DiagnosticStatus.Fail, "系统音量仍处于被 Zendalin 压低的状态（录音已结束却没还原）", facts)
            : new DiagnosticResult("系统静音", DiagnosticStatus.Pass, "未压低，无残留", facts);
    }

    /// <summary>
    /// 上一场「小Ni」会话留下的链路遥测：链路错误与下行丢弃的坏包数。
    /// </summary>
    private static DiagnosticResult VoiceSession(AppServices services)
    {
        if (!services.VoiceDialogEverRan)
        {
            // 在从没开过小Ni 的情况下说「链路正常」是把「没有数据」说成了「数据正常」。
            return new DiagnosticResult(
                "小Ni 会话",
                DiagnosticStatus.Skip,
                "还没打开过小Ni（`Ctrl+Win+N` 或首页瓦片）—— 用过一次再回来看这一项",
                "打开小Ni、说完话把浮窗关掉之后，这一项会报那一场会话的链路错误与坏包数。");
        }

        // Both values describe only the most recent voice session. They are read once, so the
        // facts and the verdict use the same snapshot.
        string? err     = services.LastVoiceDialogError;
        int    dropped   = services.LastVoiceDialogDroppedPackets;

        var lines = new[]
        {
            "上次链路错误    : " + (err ?? "（无）"),
            $"上次丢弃的坏包  : {dropped}",
            "",
            "读法：",
            "  · 「链路错误」是连接失败或上行发送失败的原因（`ConnectAsync` /",
            "    `SendAudioFrameAsync` 抛出的异常消息），空着就是那一场对话从头到尾",
            "    没出过这类错。",
            "  · 「丢弃的坏包」是下行 opus 解码时遇到的损坏包（截断 / 乱序拼接），",
            "    `OpusFrameDecoder` 安全跳过、不让它们炸穿播放——代价是那一下声音",
            "    会有极短的静音或轻微杂音。个位数属正常的网络噪声，这一层挡不住",
            "    全部坏包（opus 裸包没有校验和，实测截断的合法包与全 0x00 字节都不",
            "    抛异常，只有开头字节 0xFF 才稳定抛——这个失败模式在客户端这一层",
            "    根治不了）。",
            "  · 数字持续走高（几十个以上）而不是偶发一两个，才值得怀疑网络质量。",
        };

        var facts = string.Join("\n", lines);

        // A link error is the only Fail case; its message is cut to 200 characters in the summary
        // and kept whole in the facts. Dropped packets never fail the check. A count such as 3
        // only switches to the wording that names the number, while 0 reports no bad packets.
        if (err is not null)
        {
            return new DiagnosticResult(
                "小Ni 会话",
                DiagnosticStatus.Fail,
                "上一场小Ni 会话出过链路错误：" + Truncate(err, 200),
                facts);
        }

        return dropped > 0
            ? new DiagnosticResult("小Ni 会话", DiagnosticStatus.Pass, $"链路正常，上一场丢了 {dropped} 个坏包（个位数是正常的网络噪声）", facts)
            : new DiagnosticResult("小Ni 会话", DiagnosticStatus.Pass, "链路正常，没有坏包", facts);
    }

    /// <summary>
    /// Verdict order: an error recorded by the history store fails first, then an error recorded
    /// upstream on services, then Skip when nothing has been saved in this run, otherwise Pass. The
    /// on-disk count comes from a fresh Load, so it can differ from LastSavedCount if the file
    /// changed after the last save.
    /// </summary>
    private static DiagnosticResult HistoryPersistence(AppServices services)
    {
        var store       = services.History;
        int onDisk      = store.Load().Count;        // 重读一次文件：说的是「盘上这一刻有什么」
        // LastSaveAt is null until a save succeeds in this process. The formatted string is reused
        // in the facts and in the Pass summary.
        string lastSave = store.LastSaveAt is { } at ? at.ToString("yyyy-MM-dd HH:mm:ss") : "本次运行还没成功写过";

        var lines = new[]
        {
            "文件        : " + store.Path,
            $"当前条数    : {onDisk}",
            "上次落盘    : " + lastSave,
            $"上次写入条数: {store.LastSavedCount}",
            "store 错误  : " + (store.LastError ?? "无"),
            "上游错误    : " + (services.LastHistoryError ?? "无"),
        };

        var facts = string.Join("\n", lines);

        if (store.LastError is { } storeError)
        {
            return new DiagnosticResult("历史落盘", DiagnosticStatus.Fail, storeError, facts);
        }

        if (services.LastHistoryError is { } upstreamError)
        {
            return new DiagnosticResult("历史落盘", DiagnosticStatus.Fail, upstreamError, facts);
        }

        return store.LastSaveAt is null
            ? new DiagnosticResult("历史落盘", DiagnosticStatus.Skip, $"本次运行还没写过（当前 {onDisk} 条）", facts)
            : new DiagnosticResult("历史落盘", DiagnosticStatus.Pass, $"上次落盘 {lastSave}，当前 {onDisk} 条", facts);
    }

    /// <summary>
    /// Creates the Zendalin folder under local app data if needed, writes a fixed marker to a probe
    /// file, reads it back and deletes it. The Guid in "N" format adds 32 hex digits, so runs do
    /// not reuse a probe name. The session token file is only tested for existence and size; its
    /// contents are never opened.
    /// </summary>
    private static DiagnosticResult StorageCheck()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin");
        string probeFile = Path.Combine(dir, $"write-probe-{Guid.NewGuid():N}.tmp");

        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(probeFile, "zendalin");
            string read = File.ReadAllText(probeFile);
            File.Delete(probeFile);

            string tokenPath = Path.Combine(dir, "session.bin");
            string tokenInfo = File.Exists(tokenPath)
                ? $"存在，{new FileInfo(tokenPath).Length} 字节"
                : "不存在（未登录时正常）";

            var lines = new[]
            {
                "目录        : " + dir,
                "登录态文件  : " + tokenPath,
                "            : " + tokenInfo,
                "写入探针    : " + probeFile + "（已删除）",
            };

            string facts = string.Join("\n", lines);

            // Pass requires the read-back text to match exactly. An exception anywhere above lands
            // in the catch instead.
            return read == "zendalin"
                ? new DiagnosticResult("存储目录", DiagnosticStatus.Pass, "可创建、可读写", facts)
                : new DiagnosticResult("存储目录", DiagnosticStatus.Fail, "写进去的内容读回来不一样", facts);
        }
        catch (Exception error)
        {
            // The probe can already exist if the write succeeded and a later step threw. TryDelete
            // removes it without letting an IO or permission error escape from this catch.
            TryDelete(probeFile);
            return new DiagnosticResult(
                "存储目录",
                DiagnosticStatus.Fail,
                "创建或写入失败",
                "目录: " + dir + "\n" + Describe(error));
        }
    }

    /// <summary>
    /// 把 <see cref="DpapiSessionTokenStore"/> 真实走一遍 写入 → 落盘 → 读回。
    ///
    /// <para>
    /// 这一项只在**临时目录的探针文件**上做，不碰真实登录态文件 —— 诊断不能污染用户状态
    /// （否则一个「检测」反过来让已登录的人被要求重新登录）。
    /// </para>
    /// </summary>
    private static DiagnosticResult DpapiRoundTrip()
    {
        // The probe lives in the temp folder with a Guid in its name. The finally block deletes it
        // on every path, including when Set or Get throws.
        string probe = Path.Combine(Path.GetTempPath(), $"zendalin-dpapi-probe-{Guid.NewGuid():N}.bin");

        try
        {
            const string Marker = "diagnostic-probe-not-a-real-token";
            var expiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            // Every constructor argument is filled, and the expiry is one hour ahead, so the
            // comparison after reading covers each value passed in.
            var wrote = new StoredToken(
                Marker, expiresAt, "probe@example.invalid", "13800138000", LoginMethod.Phone);

            // Writing and reading go through two separate store instances, so the value read back
            // has to come from the file rather than from the writing instance.
            new DpapiSessionTokenStore(probe).Set(wrote);

            // If Set produced no file, the size is reported as 0 rather than throwing. The verdict
            // still depends on what Get returns.
            long cipherBytes = File.Exists(probe) ? new FileInfo(probe).Length : 0;

            var reader = new DpapiSessionTokenStore(probe);
            var read = reader.Get();
            // Clear removes the probe through the store itself. The TryDelete in finally covers
            // paths where an exception skipped this line.
            reader.Clear();

            var lines = new[]
            {
                "探针文件    : " + probe,
                $"密文大小    : {cipherBytes} 字节",
                "读回内容    : " + (read is null ? "null" : "与写入一致：" + (read == wrote)),
                "",
                "注意：这一项用的是临时文件，**不是** %LOCALAPPDATA%\\Zendalin\\session.bin，",
                "跑诊断不会影响你的登录状态。",
            };

            string facts = string.Join("\n", lines);

            if (read is null)
            {
                return new DiagnosticResult("DPAPI 往返", DiagnosticStatus.Fail, "写进去了但读不回来", facts);
            }

            // Equality is the == operator of StoredToken. The facts line prints the result of the
            // same comparison, so the summary and the facts agree.
            return read == wrote
                ? new DiagnosticResult("DPAPI 往返", DiagnosticStatus.Pass, $"加密存取正常（密文 {cipherBytes} 字节）", facts)
                : new DiagnosticResult("DPAPI 往返", DiagnosticStatus.Fail, "读回来的内容和写进去的不一样", facts);
        }
        catch (Exception error)
        {
            return new DiagnosticResult(
                "DPAPI 往返",
                DiagnosticStatus.Fail,
                "执行出错",
                "探针文件: " + probe + "\n" + Describe(error));
        }
        finally
        {
            TryDelete(probe);
        }
    }

    private static async Task<DiagnosticResult> BackendReach(AppServices services, CancellationToken cancellation)
    {
        // A relative reference starting with "/" replaces the whole path of BaseUrl. The request
        // therefore always goes to /config at the host root, even when BaseUrl carries a path of
        // its own.
        Uri url = new Uri(services.Config.BaseUrl, "/config");
        var timer = Stopwatch.StartNew();

        try
        {
            // 这里只看连通性，不看业务结果。
            using var response = await services.Http.GetAsync(url, cancellation).ConfigureAwait(false);
            // The timer stops right after GetAsync, so reading the body below is not counted in
            // the reported milliseconds.
            timer.Stop();

            // The body is shown cut to 600 characters for context only; the status code alone
            // decides the verdict.
            string body = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);

            var lines = new[]
            {
                $"URL     : {url}",
                $"状态码  : {(int)response.StatusCode} {response.StatusCode}",
                $"耗时    : {timer.ElapsedMilliseconds} ms",
                "响应体  : " + Truncate(body, 600),
            };

            string facts = string.Join("\n", lines);
            string summary = $"HTTP {(int)response.StatusCode} · {timer.ElapsedMilliseconds} ms";

            return new DiagnosticResult(
                "后端连通",
                response.IsSuccessStatusCode ? DiagnosticStatus.Pass : DiagnosticStatus.Fail,
                summary,
                facts);
        }
        catch (Exception error)
        {
            timer.Stop();
            return new DiagnosticResult(
                "后端连通",
                DiagnosticStatus.Fail,
                "连不上",
                $"URL: {url}\n耗时: {timer.ElapsedMilliseconds} ms\n{Describe(error)}");
        }
    }

    private static DiagnosticResult LoginState(AppServices services)
    {
        StoredToken? token = services.Tokens.Get();

        if (token is null)
        {
            return new DiagnosticResult(
                "登录态",
                DiagnosticStatus.Skip,
                "还没登录",
                "登录态文件: " + services.Tokens.Path + "\n（登录之后再跑一次诊断，这一项才有内容）");
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A token counts as expired when ExpiresAt is at or before the current Unix second. So
        // ExpiresAt 1000, checked at second 1000, is already expired. The token string itself is
        // never printed, only its length.
        bool expired = token.ExpiresAt <= now;

        var lines = new[]
        {
            "登录态文件  : " + services.Tokens.Path,
            "登录方式    : " + (token.Method?.ToString() ?? "未知"),
            "手机号      : " + (token.Phone ?? "（无）"),
            "邮箱        : " + (token.Email ?? "（无）"),
            $"到期(Unix)  : {token.ExpiresAt:0}",
            "到期(本地)  : " + UnixTimeFormat.Local(token.ExpiresAt),
            $"令牌长度    : {token.Token.Length} 字符（内容不打印）",
        };

        string facts = string.Join("\n", lines);

        // The Pass summary names the account by phone first, then email, then a placeholder, and
        // shows the local expiry time.
        return expired
            ? new DiagnosticResult("登录态", DiagnosticStatus.Fail, "登录已过期，需要重新登录", facts)
            : new DiagnosticResult(
                "登录态",
                DiagnosticStatus.Pass,
                "已登录（" + (token.Phone ?? token.Email ?? "账号未知") + "），有效期至 " + UnixTimeFormat.Local(token.ExpiresAt),
                facts);
    }

    private static async Task<DiagnosticResult> QuotaOnce(AppServices services, CancellationToken cancellation)
    {
        // Without a stored token the check skips before sending anything, so no quota request is
        // made while logged out.
        if (services.Tokens.Get() is null)
        {
            return new DiagnosticResult("配额拉取", DiagnosticStatus.Skip, "还没登录，跳过", "登录之后再跑一次诊断，这一项才会真的发请求。");
        }

        var timer = Stopwatch.StartNew();

        try
        {
            // Any exception from GetQuotaAsync turns into Fail. For a BackendException, Describe
            // adds the HTTP status and error code to the facts.
            QuotaSnapshot snapshot = await services.Backend.GetQuotaAsync(cancellation).ConfigureAwait(false);
            timer.Stop();

            var lines = new[]
            {
                $"耗时      : {timer.ElapsedMilliseconds} ms",
                "tier      : " + snapshot.Tier,
                "不限      : " + (snapshot.Unlimited ? "是（下面两行的 上限 / 剩 是后端给老版本看的数，本版不用、界面显示「无限」）" : "否"),
                $"日        : 已用 {snapshot.Daily.Used} / 上限 {snapshot.Daily.Limit} / 剩 {snapshot.Daily.Remaining} / 重置 {snapshot.Daily.ResetAt}",
                $"周        : 已用 {snapshot.Weekly.Used} / 上限 {snapshot.Weekly.Limit} / 剩 {snapshot.Weekly.Remaining} / 重置 {snapshot.Weekly.ResetAt}",
                "昵称      : " + (snapshot.DisplayName ?? "（未设置）"),
                $"已绑渠道  : Apple={snapshot.Channels.Apple} 手机={snapshot.Channels.Phone ?? "（无）"} 邮箱={snapshot.Channels.Email ?? "（无）"}",
            };

            string facts = string.Join("\n", lines);
            // For unlimited accounts the summary shows only what was used today, since the facts
            // text says limit and remaining are unused there. Otherwise it shows remaining over
            // limit, for example 7/20.
            string summary = snapshot.Unlimited
                ? $"{snapshot.Tier} · 今日已用 {snapshot.Daily.Used}（额度不限）· {timer.ElapsedMilliseconds} ms"
                : $"{snapshot.Tier} · 今日剩 {snapshot.Daily.Remaining}/{snapshot.Daily.Limit} · {timer.ElapsedMilliseconds} ms";

            return new DiagnosticResult("配额拉取", DiagnosticStatus.Pass, summary, facts);
        }
        catch (Exception error)
        {
            timer.Stop();
            return new DiagnosticResult(
                "配额拉取",
                DiagnosticStatus.Fail,
                "拉取失败",
                $"耗时: {timer.ElapsedMilliseconds} ms\n{Describe(error)}");
        }
    }

    private static DiagnosticResult HotkeyListener(AppServices services)
    {
        var listener = services.Hotkeys;

        // The verdict depends only on IsHookInstalled: not installed fails, installed passes. A
        // recorded LastError changes only the wording. It is truncated to 200 characters on
        // failure and to 160 on success.
        bool installed = listener.IsHookInstalled;
        string? err = listener.LastError;
        double windowMs = listener.Window.TotalMilliseconds;

        // 逐个动作列出当前生效的组合键：把「钩子判对了」和「判的是不是用户想要的那组键」分开。
        var bindings = services.Bindings();
        // Label throws ArgumentOutOfRangeException for any action it has no name for, so every
        // entry in HotkeyBindings.Actions needs a case there or this check throws. An action
        // without a primary binding shows as "unbound".
        string bindingText = string.Join(
            "、",
            HotkeyBindings.Actions.Select(action => Label(action) + " " + (bindings.Primary(action)?.DisplayText ?? "unbound")));

        // MenuMasks is a pair: how many times mask keys were injected after a lone Alt or Win
        // press, and how many events the latest injection sent. The facts line expects 2.
        var (maskCount, lastInjected) = listener.MenuMasks;
        // LastChordVoid holds the reason text and a timestamp; the timestamp is converted to local
        // time and shown as HH:mm:ss.
        string lastVoid = listener.LastChordVoid is { } voided
            ? $"{voided.Item1}（{voided.Item2.ToLocalTime():HH:mm:ss}）"
            : "（没有）";

        var lines = new[]
        {
            $"钩子已装上    : {installed}",
            "听写触发方式  : " + services.DictateGestureTitle(),
            $"双击窗口      : {windowMs:0} ms",
            "组合键        : " + bindingText,
            "最近一次错误  : " + (err ?? "（无）"),
            "最近一次 Ctrl+Win 没算数 : " + lastVoid,
            $"按键状态纠正次数 : {listener.StuckModifierRecoveries}",
            $"单按 Alt / Win 补遮挡键 : {maskCount} 次（最近一次注入 {lastInjected} 个，应为 2）",
            "",
            "触发方式（P-Win 2026-08-20 起两种手势并存，任一种都行）：",
            "  1. 快速双击左 Ctrl 或右 Ctrl 开始录音，再双击一次结束（原有机制，没变）。",
            "  2. 按住 Ctrl+Win，说完话松开开始录音，再按一次 Ctrl+Win 松开结束（新默认）。",
            "两下双击之间超过上面那个窗口、或 Ctrl+Win 接通期间夹了别的键，这一次就作废",
            "—— 那是有意的，否则每次 Ctrl+C / Ctrl+V 都会开始录音，Ctrl+Win+字母也会",
            "顺带点亮听写。",
            "",
            "读法：",
            "  · 写着「已装上」而两种手势都没反应 ⇒ 按键收到了，但没被判成任何一种，",
            "    或者判成了却卡在后面。先看屏幕底部有没有冒出小窗（HUD）：有 HUD = 热键",
            "    这一段是通的，往下查录音和上传；没有 HUD = 没被判成有效手势",
            "    （太慢、顺序不对，或中间夹了别的键）。",
            "  · 写着「没装上」⇒ 按键根本到不了我们这儿。看上面那行错误原因，",
            "    最常见的是被安全软件拦了（全局键盘钩子和键盘记录器用的是同一个接口）。",
            "  · 任务管理器这类以管理员运行的窗口里恒不触发 —— Windows 不允许普通权限",
            "    进程的钩子收提权窗口的按键，这是平台限制，不是故障。",
            "  · Ctrl+Win 时灵时不灵 ⇒ 先看上面「听写触发方式」：写着「双击 Ctrl」说明它被自动切走了",
            "    （Ctrl+Win 弹过一次开始菜单），去设置里切回来或录一个自定义快捷键。还是 Ctrl+Win 的话，",
            "    不灵之后马上回来看「最近一次 Ctrl+Win 没算数」那一行：写着期间还按了哪个键 = 被那个键",
            "    作废了（可能是别的软件注入的）；那一行没变 = 按键没到我们这儿，或者 Ctrl 与 Win 没同时按住过。",
            "    「按键状态纠正次数」不为 0 = 锁屏 / 提权窗口 / 远程桌面让松开键的事件丢过，已自动纠正。",
            "  · ⚠\uFE0F 按 Ctrl+Win 松开开始菜单弹出来了 ⇒ 这是本批改动里唯一没法在开发机",
            "    （macOS）上验证的风险，见 `Win32HotkeyListener` 类型顶部注释。先确认",
            "    这确实是每次都弹还是偶发，再回退到双击 Ctrl（继续可用）。",
            "",
            "组合键（说说 / 翻译 / 小Ni）走的是同一个钩子、另一套判定：",
            "  · 按住不放只算一次；少按一个修饰键不触发（只按 Ctrl 或只按 Win 都不算）。",
            "  · 双击 Ctrl / Ctrl+Win（听写）与 Ctrl+Win+字母（组合键）互不误触发 ——",
            "    按 Ctrl+Win+Q 之后只会点亮说说，不会顺带开始听写。",
            "  · 组合键没反应而听写有反应 ⇒ 钩子是好的，问题在说说那条链路。",
        };

        string facts = string.Join("\n", lines);

        if (!installed)
        {
            return new DiagnosticResult(
                "全局热键",
                DiagnosticStatus.Fail,
                err is not null ? "钩子没装上，双击 Ctrl 一定不会有反应：" + Truncate(err, 200) : "钩子没装上（没留下原因）—— 双击 Ctrl 一定不会有任何反应",
                facts);
        }

        return new DiagnosticResult(
            "全局热键",
            DiagnosticStatus.Pass,
            err is not null ? "钩子已装上，但留了一条错误：" + Truncate(err, 160) : $"钩子已装上（双击窗口 {windowMs:0} ms）。双击 Ctrl 若仍没反应，问题在判定或后面的链路，不在钩子",
            facts);
    }

    /// <summary>动作的中文名 —— 四个中文名别传两个说法。</summary>
    private static string Label(HotkeyAction action) => action switch
    {
        HotkeyAction.Dictate      => "听写",
        HotkeyAction.Ask          => "说说",
        HotkeyAction.Translate    => "翻译",
        HotkeyAction.VoiceDialog  => "小Ni",
        _                         => throw new ArgumentOutOfRangeException(nameof(action), action, null),
    };

    private static async Task<DiagnosticResult> ScreenCapture(AppServices services, CancellationToken cancellation)
    {
        // The preference defaults to on when the key is absent. When it is off, the check skips
        // before taking any screenshot.
        bool enabled = services.Preferences.Load().Bool("zendalin.windows.appContextEnabled", true);

        var lines = new[]
        {
            "设置里的开关  : " + (enabled ? "开" : "关"),
            "缩放上限      : 最长边 1400px，JPEG 质量 65",
            "窗口尺寸下限  : 200×150",
            "",
            "这一项**真的截一张图**再报结果，但只报大小、不保存也不显示内容 ——",
            "诊断结果是要复制回传的，里面不该出现你屏幕上的东西。",
            "",
            "读法：",
            "  · 「截到了」= 说说在需要看屏幕时能拿到图。",
            "  · 「没截到」而开关是开的 ⇒ 当前前台窗口可能太小（低于上面那个下限），",
            "    或者是硬件加速渲染的内容（部分游戏 / 播放器）——换个普通窗口再试一次。",
            "  · 截不到**不会**让说说失败，只是那次没有背景参考图。",
        };
        string facts = string.Join("\n", lines);

        if (!enabled)
        {
            return new DiagnosticResult(
                "截屏上下文",
                DiagnosticStatus.Skip,
                "开关是关的 —— 说说不会截图（这是设置里的选择，不是故障）",
                facts);
        }

        try
        {
            // Only the JPEG byte count is used and the image is discarded. A null result is Skip,
            // not Fail. The size is shown in whole KB by integer division, so 150,000 bytes shows
            // as 146 KB.
            byte[]? jpeg = await services.ScreenCapture.CaptureForegroundAsync(cancellation);
            return jpeg is null
                ? new DiagnosticResult("截屏上下文", DiagnosticStatus.Skip, "这次没截到（当前前台窗口可能太小或不可截）—— 说说会静默降级成纯文本上下文", facts)
                : new DiagnosticResult("截屏上下文", DiagnosticStatus.Pass, $"截到了，JPEG {jpeg.Length / 1024} KB", facts);
        }
        catch (Exception error)
        {
            // Exceptions fail with the exception type and a message cut to 160 characters. The
            // facts stay as the static explanation.
            return new DiagnosticResult(
                "截屏上下文", DiagnosticStatus.Fail,
                "截屏抛异常：" + error.GetType().Name + ": " + Truncate(error.Message, 160),
                facts);
        }
    }

    private static DiagnosticResult AudioCapture(AppServices services)
    {
        var capture = services.Capture;
        // All figures are read once from services.Capture and describe its most recent capture.
        // That capture may be the self-test's 500 ms recording rather than a real dictation.
        int devices = capture.DeviceCount;
        int bytes = capture.LastCaptureBytes;
        int peak = capture.LastCapturePeak;
        string? err = capture.LastError;
        double seconds = bytes / 32000d;   // 16 kHz 单声道 16 bit = 32 000 字节/秒

        var lines = new[]
        {
            $"录音设备数    : {devices}",
            $"上次采集字节  : {bytes}（约 {seconds:0.0} 秒 @ 16000 Hz 单声道 16 bit）",
            $"上次采集峰值  : {peak} / 32767",
            $"此刻正在采集  : {capture.IsCapturing}",
            "最近一次错误  : " + (err ?? "（无）"),
            "",
            "读法：",
            "  · 峰值 0 而字节数正常 ⇒ 麦克风在录，但录进来的全是数字零。去",
            "    「设置 → 隐私和安全性 → 麦克风」看有没有拦下桌面应用，再看麦克风",
            "    是不是被静音了、或者输入音量拉到了 0。**不是网络问题，也不是编码问题。**",
            "  · 字节数 0 ⇒ 采集回调一次都没来（设备打不开 / 被别的程序独占）。",
            "  · 峰值只有几百 ⇒ 录到了但很轻，转写多半是空的：离麦近些、把输入音量调大。",
            "",
            "⚠\uFE0F 本页最后那项「听写自检」会真的录 500 毫秒 —— 它跑完之后，上面这三个",
            "数字就变成自检那一次的了。**要看你真实那次听写的数字，看第一次跑诊断的结果。**",
        };
        string facts = string.Join("\n", lines);

        // Conditions run from most basic to most specific. A negative device count marks a failed
        // enumeration, and zero devices fails. Zero bytes is Skip without an error and Fail with
        // one. A zero peak fails. A nonzero capture fails only when an error was also recorded.
        if (devices < 0)
        {
            return new DiagnosticResult("音频采集", DiagnosticStatus.Fail, "枚举录音设备就失败了：" + Truncate(err ?? "（没留下原因）", 200), facts);
        }

        if (devices == 0)
        {
            return new DiagnosticResult("音频采集", DiagnosticStatus.Fail, "系统里一个录音设备都没有 —— 插上麦克风或耳机再试，现在录不到任何东西", facts);
        }

        if (bytes == 0)
        {
            return err is null
                ? new DiagnosticResult(
                    "音频采集",
                    DiagnosticStatus.Skip,
                    $"还没采过音（有 {devices} 个录音设备）。刚做过听写才看到这一行的话，" +
                    "那就是采集回调一个字节都没来 —— 请看下面「听写自检」那一项，它会当场录一次给你看",
                    facts)
                : new DiagnosticResult("音频采集", DiagnosticStatus.Fail, "上次一个字节都没采到：" + Truncate(err, 200), facts);
        }

        if (peak == 0)
        {
            return new DiagnosticResult(
                "音频采集",
                DiagnosticStatus.Fail,
                $"录到了 {bytes} 字节（约 {seconds:0.0} 秒）但峰值是 0，全是静音 —— " +
                    "麦克风可能被系统隐私设置拦下或已静音，去「设置 → 隐私和安全性 → 麦克风」查",
                facts);
        }

        // Example: 48,000 bytes is 1.5 s at 32,000 bytes per second, and a peak of 12000 with no
        // error passes.
        return err is null
            ? new DiagnosticResult(
                "音频采集",
                DiagnosticStatus.Pass,
                $"上次录到 {bytes} 字节（约 {seconds:0.0} 秒），峰值 {peak}/32767 —— 麦克风是通的",
                facts)
            : new DiagnosticResult(
                "音频采集",
                DiagnosticStatus.Fail,
                $"录到了 {bytes} 字节但中途出过错，这段音频可能是残缺的：" + Truncate(err, 200),
                facts);
    }

    private static DiagnosticResult UiaRead(AppServices services)
    {
        var target = services.TextTarget;
        // The last recorded read source chooses the result. No measurement or no focused element
        // skips, a timeout fails, and TextPattern, ValuePattern, NoPattern and Password all pass.
        var source = target.LastReadSource;

        var lines = new[]
        {
            $"上次读的来源  : {source}",
            $"上次读到字符  : {target.LastReadChars}（前文 + 后文 + 选中，只算长度不含内容）",
            $"上次读耗时    : {target.LastReadMillis} ms（超时上限 {UiaTextTarget.DefaultReadTimeout.TotalMilliseconds:0} ms）",
            $"累计超时次数  : {target.ReadTimeoutCount}",
            $"上次可写性    : {target.LastFocusWritability}",
            $"上次投递前探测: {target.LastFocusProbe}",
            "上次焦点      : " + target.LastFocusDescription,
            $"焦点进程 id   : {target.LastFocusProcessId}（本进程 = {target.LastFocusIsOwnProcess}）",
            "最近一次错误  : " + (target.LastError ?? "（无）"),
            "",
            "读法：",
            "  · TextPattern = 最好的一档，拿得到光标位置，前后文都是真的（记事本、Word）。",
            "  · ValuePattern = 只拿得到整个框的值，**后文必定为空**（很多网页输入框）。",
            "  · NoPattern    = 有焦点但控件不吐文本。**微信 PC 版恒在这一档，是常态不是故障** ——",
            "    它只影响「听写时能不能参考上下文」，不影响文字能不能插进去。",
            "  · 耗时逼近上限、超时次数一直涨 ⇒ 上下文会静默退化成永远为空，且不会报任何错。",
            "",
            "这一项与「文本注入」是两件事，别混：读不到 ≠ 插不进去。",
        };
        string facts = string.Join("\n", lines);

        // The discard arm takes every source not listed above and fails with LastError, cut to 200
        // characters.
        return source switch
        {
            UiaReadSource.NotMeasured => new DiagnosticResult(
                "UIA 读上下文",
                DiagnosticStatus.Skip,
                "还没读过上下文 —— 先在记事本里做一次听写，再回来跑这一页",
                facts),

            UiaReadSource.TextPattern => new DiagnosticResult(
                "UIA 读上下文",
                DiagnosticStatus.Pass,
                $"上次走 TextPattern（最好的一档，前后文都是真的），读到 {target.LastReadChars} 字，用了 {target.LastReadMillis} ms",
                facts),

            UiaReadSource.ValuePattern => new DiagnosticResult(
                "UIA 读上下文",
                DiagnosticStatus.Pass,
                $"上次走 ValuePattern（只拿得到整框的值，后文必定为空），读到 {target.LastReadChars} 字，用了 {target.LastReadMillis} ms",
                facts),

            UiaReadSource.NoPattern => new DiagnosticResult(
                "UIA 读上下文",
                DiagnosticStatus.Pass,
                "上次那个控件两个 pattern 都不支持，读不到上下文 —— 微信这类自绘控件就是这样，**这不是故障，也不影响插入**",
                facts),

            UiaReadSource.Password => new DiagnosticResult(
                "UIA 读上下文",
                DiagnosticStatus.Pass,
                "上次焦点是密码框 —— 故意一个字都不读，投递也不会往里粘（文字只留在剪贴板里）",
                facts),

            UiaReadSource.NoFocusedElement => new DiagnosticResult(
                "UIA 读上下文",
                DiagnosticStatus.Skip,
                "上次读的那一刻桌面上没有键盘焦点 —— 先点进一个输入框再听写，这一项才测得到东西",
                facts),

            UiaReadSource.TimedOut => new DiagnosticResult(
                "UIA 读上下文",
                DiagnosticStatus.Fail,
                $"上次读超时了（{UiaTextTarget.DefaultReadTimeout.TotalMilliseconds:0} ms，累计 {target.ReadTimeoutCount} 次）—— " +
                    "听写照常能用，但那一次没有上下文。请告诉我当时是哪个应用（Chrome / Electron 类首次特别慢）",
                facts),

            _ => new DiagnosticResult(
                "UIA 读上下文",
                DiagnosticStatus.Fail,
                "上次读上下文抛异常了：" + Truncate(target.LastError ?? "（没留下原因）", 200),
                facts),
        };
    }

    private static DiagnosticResult TextDelivery(AppServices services)
    {
        var target = services.TextTarget;
        // Telemetry from the last delivery is read once, then tested in a fixed order where the
        // first match wins. No delivery yet skips. Then these each fail: paste into this app's own
        // foreground or focus, a foreground change during delivery, an incomplete SendInput count,
        // a Failed outcome, and an unverified clipboard write. Only after all of these does the
        // check pass.
        var outcome = target.LastDeliveryOutcome;
        int sent = target.LastSendInputCount;
        var restore = target.LastClipboardRestore;

        var lines = new[]
        {
            "上次投递结果    : " + (outcome is null ? "（还没投递过）" : outcome.ToString()),
            $"上次投递字数    : {target.LastDeliveredChars}（只算长度，不含内容）",
            "SendInput 注入数: " + (sent >= 0 ? $"{sent} / 4" : "-1（这次没发 Ctrl+V）"),
            $"剪贴板写入核对  : {target.LastClipboardWriteVerified}",
            "核对阶段异常    : " + (target.LastClipboardVerifyError ?? "（无）"),
            $"发键时前台窗口  : {target.LastForegroundProcess}（{(target.LastForegroundIsOwn ? "**是 Zendalin 自己**" : "不是我们")}）",
            $"投递中前台变过  : {target.LastForegroundChanged}",
            $"投递前焦点探测  : {target.LastFocusProbe}",
            $"等修饰键松开    : {target.LastModifierWaitMillis} ms（上限 {PasteTiming.ModifierReleaseTimeout.TotalMilliseconds:0} ms）",
            $"原剪贴板还原    : {restore}",
            "原剪贴板格式    : " + target.LastOriginalClipboardFormats,
            $"焦点在本进程    : {target.LastFocusIsOwnProcess}",
            $"累计剪贴板重试  : {target.ClipboardRetryCount}（微信一类监听剪贴板的应用抢开剪贴板，重试几乎总能成功）",
            "最近一次错误    : " + (target.LastError ?? "（无）"),
            "",
            $"投递走的是「写剪贴板 → 等 Win/Alt/Shift 松开 + 停 {PasteTiming.SettleBeforePaste.TotalMilliseconds:0} 毫秒 → 发 Ctrl+V → {PasteTiming.ClipboardRestoreDelay.TotalMilliseconds:0} 毫秒后在后台把你原来的剪贴板还回去」。",
            "",
            "读法：",
            "  · 探测 = ReadOnly / NoFocusedElement ⇒ UIA 说那里不能写。**键照发**，但文字留在剪贴板里不还原，",
            "    结果报「已复制」。字其实插进去了却还提示「已复制」⇒ UIA 在那个应用里误报，告诉我是哪个应用。",
            "  · 探测 = Password ⇒ 密码框，不粘，只复制。",
            "  · 还原 = Pending ⇒ 刚投递完，后台还原还没到点，过两秒再跑一次这一页。",
            "  · 还原 = RestoredAllFormats ⇒ 你原来复制的图片 / 文件 / 富文本原样还回去了（无损）。",
            "  · 等修饰键逼近上限 ⇒ 按停热键之后手没抬，那次的 Ctrl+V 可能变成了别的组合键。",
            "  · 注入数不是 4 ⇒ Ctrl+V 被拦了。头号嫌疑是中文输入法（搜狗 / 微软拼音）",
            "    正处于激活状态，其次是 UIPI（目标窗口权限比我们高）。文字仍在剪贴板里，",
            "    手动按 Ctrl+V 能粘出来。",
            "  · 注入数是 -1 ⇒ 这一次压根没发 Ctrl+V（只有密码框会这样），",
            "    结果应当是「已复制」，那是成功不是失败。",
            "  · 焦点在本进程 = true ⇒ 文字粘进了 Zendalin 自己的窗口。听写前别把焦点留在我们这儿。",
            "  · 还原结果是 ClearedNonText / ClearedUnknown ⇒ 你原来复制的图片或文件被清掉了。",
            "    全格式快照没存下来（太大 / 读太慢 / 某个格式读不出）才会落到这一档，「原剪贴板格式」那一行末尾写着原因。",
            "  · 核对阶段异常非空 ⇒ **不算失败**：写已经成功了，只是读回来核对那一瞬被",
            "    别的程序（常见是微信的剪贴板监听）抢开了剪贴板，投递照常往下走。",
            "  · 累计剪贴板重试一直在涨但投递没失败 ⇒ 重试机制正在悄悄兜住这类竞争，",
            "    不是没有代价 —— 值涨得很快时告诉我当时是哪个应用。",
            "  · 注入数是 4 但文字没出现 ⇒ 事件确实进了系统输入队列，但目标控件没接住。",
            "    先看「发键时前台窗口」那一行 —— 它才是这一下 Ctrl+V 真正送达的地方。",
            "    不是你以为的那个应用 ⇒ 焦点被别人（或被我们自己）抢走了；是它 ⇒ 那个应用不吃合成按键。",
            "",
            "⚠\uFE0F **每次听写都会往 " + DeliveryLogPath() + " 追加一行**（只记长度、进程名、错误码，",
            "没有任何听写内容）。写不进去的时候，把这个文件整个发回来比截图这一页更有用 ——",
            "它留得住前面几十次，而这一页只有最后一次。",
        };
        string facts = string.Join("\n", lines);

        if (outcome is null)
        {
            return new DiagnosticResult("文本注入", DiagnosticStatus.Skip, "还没投递过文字 —— 先在记事本里做一次听写，再回来跑这一页", facts);
        }

        // 前台或焦点是我们自己：那段文字粘进了自己的界面，不能报成功。
        if (target.LastForegroundIsOwn || target.LastFocusIsOwnProcess)
        {
            return new DiagnosticResult(
                "文本注入",
                DiagnosticStatus.Fail,
                "上次发 Ctrl+V 的时候前台是 Zendalin 自己（" + target.LastForegroundProcess + "）—— " +
                    "那段文字粘进了我们自己的界面。听写前先点回你要写字的那个应用；" +
                    "如果你并没有点我们的窗口，请把这一页发我",
                facts);
        }

        if (target.LastForegroundChanged)
        {
            return new DiagnosticResult(
                "文本注入",
                DiagnosticStatus.Fail,
                "上次投递过程中前台窗口变过 —— Ctrl+V 很可能落到了别的窗口上。" +
                    "请把这一页发我，并告诉我当时屏幕上还有什么（输入法候选窗、通知、另一个常驻小工具）",
                facts);
        }

        // -1 is excluded here because that path sends no keys. For example, sent 2 fails as "2/4",
        // while sent -1 falls through to the outcome checks.
        if (sent >= 0 && sent != 4)
        {
            return new DiagnosticResult(
                "文本注入",
                DiagnosticStatus.Fail,
                $"SendInput 只注入了 {sent}/4 个事件 —— Ctrl+V 可能被输入法（搜狗 / 微软拼音）或 UIPI 拦下了。" +
                    "文字还在剪贴板里，手动按 Ctrl+V 能粘出来",
                facts);
        }

        if (outcome == TextDeliveryOutcome.Failed)
        {
            return new DiagnosticResult(
                "文本注入",
                DiagnosticStatus.Fail,
                "上次投递失败，文字既没插入也没进剪贴板：" + Truncate(target.LastError ?? "（没留下原因）", 200),
                facts);
        }

        // Only this boolean is checked. LastClipboardVerifyError appears in the facts but never
        // decides the status.
        if (!target.LastClipboardWriteVerified)
        {
            return new DiagnosticResult(
                "文本注入",
                DiagnosticStatus.Fail,
                "写进剪贴板后读回来的内容对不上 —— 多半有剪贴板管理器在改写，粘出来的可能不是听写结果",
                facts);
        }

        // 全格式快照没存下来时，还原路径会把用户原来的剪贴板清空：成功结果里顺带说一句。
        bool lostOriginal = restore is ClipboardRestoreState.ClearedNonText or ClipboardRestoreState.ClearedUnknown;
        string coexistNote = lostOriginal
            ? "（顺带：你原来剪贴板里的 " + target.LastOriginalClipboardFormats + " 被清空了，这是已知的有损降级）"
            : "";

        // Inserted reports the delivered character count. Any other outcome reaching here is the
        // copy-only path, also a Pass, with the focus probe named in the summary. Both append the
        // lost-clipboard note when it applies.
        return outcome == TextDeliveryOutcome.Inserted
            ? new DiagnosticResult(
                "文本注入",
                DiagnosticStatus.Pass,
                $"上次 Ctrl+V 的 4 个事件全部注入成功，投递了 {target.LastDeliveredChars} 字{coexistNote}",
                facts)
            : new DiagnosticResult(
                "文本注入",
                DiagnosticStatus.Pass,
                $"上次走的是「已复制」（探测 = {target.LastFocusProbe}），{target.LastDeliveredChars} 字留在剪贴板里 —— 这是成功不是失败{coexistNote}",
                facts);
    }

    /// <summary>
    /// 投递日志的路径；取不到本地应用数据目录时退回字面写法，读这里不会崩。
    /// </summary>
    private static string DeliveryLogPath()
    {
        // GetFolderPath sits inside the try, so any exception falls back to the literal
        // environment-variable form and the facts text can still be built.
        try
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zendalin",
                "delivery.log");
        }
        catch (Exception)
        {
            return "%LOCALAPPDATA%\\Zendalin\\delivery.log";
        }
    }

    /// <summary>
    /// 「诊断」里真开麦的一项：录 500 毫秒 → 停下 → 数字节数和峰值 → 打成 WAV → 编成 opus。
    /// 不上传、不保存、不联网。听写正在用麦克风时直接跳过，不去抢它。
    /// </summary>
    private static async Task<DiagnosticResult> DictationSelfTest(AppServices services, CancellationToken cancellation)
    {
        // At 32,000 bytes per second, a full 500 ms yields about 16,000 bytes of PCM.
        const int RecordMs = 500;

        var capture = services.Capture;
        DictateStage stage = services.Dictation.State.Stage;

        // Any stage other than Idle, or a capture already running, skips the test so it never
        // calls Start on a capture in use. The switch names the stage, with a generic busy text
        // for the capture-only case.
        if (stage != DictateStage.Idle || capture.IsCapturing)
        {
            string doing = stage switch
            {
                DictateStage.Recording  => "正在录音",
                DictateStage.Uploading  => "正在上传",
                DictateStage.Delivering => "正在写入",
                _                       => "麦克风正被占用",
            };

            return new DiagnosticResult(
                "听写自检",
                DiagnosticStatus.Skip,
                "这一项跳过 —— 此刻" + doing + "，它要开麦，跑下去会把你正在录的那一段抢走",
                $"听写阶段: {stage}\n正在采集: {capture.IsCapturing}\n\n" +
                    "等听写结束（屏幕底部的小窗收起来）之后，回到这一页点「全部重跑」。");
        }

        // Whether the microphone opened is judged by IsCapturing after Start, with LastError as
        // the reason when it stays false.
        capture.Start();
        if (!capture.IsCapturing)
        {
            return new DiagnosticResult(
                "听写自检",
                DiagnosticStatus.Fail,
                "麦克风打不开：" + Truncate(capture.LastError ?? "（没留下原因）", 220),
                $"录音设备数: {capture.DeviceCount}\n" +
                    "麦克风打不开时听写一定没反应。常见原因：没有录音设备、被别的程序独占、被系统隐私设置拦下。");
        }

        byte[] pcm;
        try
        {
            // Stop sits in finally so the microphone is released even when the token is cancelled.
            // The cancellation exception still reaches the caller after Stop returns.
            await Task.Delay(RecordMs, cancellation).ConfigureAwait(false);
        }
        finally
        {
            pcm = capture.Stop();
        }

        // Peak and error are read after Stop, so they describe this recording. The same capture
        // object then reports them in the 音频采集 check on its next run.
        int peak = capture.LastCapturePeak;
        string? err = capture.LastError;
        // The PCM is wrapped as 16 kHz mono WAV and encoded to opus. A null opus result is treated
        // as an encoding failure, not an exception.
        byte[] wav = WavWriter.FromPcm16(pcm, 16000, 1);
        byte[]? opus = OpusAudioEncoder.EncodeWav(wav);
        double seconds = pcm.Length / 32000d;

        var lines = new[]
        {
            $"录音时长设定  : {RecordMs} ms",
            $"实际采到 PCM  : {pcm.Length} 字节（约 {seconds:0.00} 秒）",
            $"峰值          : {peak} / 32767",
            $"打包成 WAV    : {wav.Length} 字节",
            "编码成 opus   : " + (opus is null ? "失败（返回 null）" : $"{opus.Length} 字节"),
            "采集期间错误  : " + (err ?? "（无）"),
            "",
            "这一项做了什么：打开麦克风录 500 毫秒 → 停下 → 数字节数和峰值 → 打成 WAV →",
            "编成 opus。**不上传、不保存、不联网**，录到的声音算完这几个数就丢掉了。",
            "它是在不惊动服务器的前提下，一次验完听写链路前两段的最省事办法。",
            "",
            "⚠\uFE0F 跑完这一项之后，上面「音频采集」那三个数字就变成这 500 毫秒的了。",
            "⚠\uFE0F 跑诊断的时候别同时双击 Ctrl —— 两边会抢同一个麦克风。",
        };
        string facts = string.Join("\n", lines);

        // Verdicts follow pipeline order: no bytes, then silence, then encoding failure, then
        // pass. The first broken stage is the one reported.
        if (pcm.Length == 0)
        {
            return new DiagnosticResult(
                "听写自检",
                DiagnosticStatus.Fail,
                $"麦克风开起来了，但 {RecordMs} 毫秒里一个字节都没录到 —— 采集回调根本没来" +
                    (err is null ? "" : "：" + Truncate(err, 200)),
                facts);
        }

        if (peak == 0)
        {
            return new DiagnosticResult(
                "听写自检",
                DiagnosticStatus.Fail,
                $"录到了 {pcm.Length} 字节但峰值是 0，全是静音 —— " +
                    "麦克风可能被系统隐私设置拦下或已静音。去「设置 → 隐私和安全性 → 麦克风」查，再对着麦说句话点一次「全部重跑」",
                facts);
        }

        if (opus is null)
        {
            return new DiagnosticResult(
                "听写自检",
                DiagnosticStatus.Fail,
                $"录到 {pcm.Length} 字节、峰值 {peak}，但 opus 编码失败 —— " +
                    "听写会退回上传更大的 WAV（更慢更费流量，但仍然能用）。这一条请一定告诉我",
                facts);
        }

        return new DiagnosticResult(
            "听写自检",
            DiagnosticStatus.Pass,
            $"开麦 {RecordMs} 毫秒：录到 {pcm.Length} 字节、峰值 {peak}/32767、编出 {opus.Length} 字节 opus —— " +
                "采集和编码两段都通了（这一项会真的开麦，但不上传也不保存）",
            facts);
    }

    /// <summary>
    /// 放一段测试音，同时从麦克风收回来，比较两者电平得出回声抑制量。
    /// 先向仲裁器登记，麦克风被别人占用时跳过。
    /// </summary>
    private static async Task<DiagnosticResult> AecSelfTest(AppServices services, CancellationToken cancellation)
    {
        var device = services.VoiceAudio;

        // The arbiter guards the microphone. If another owner holds it, the check skips without
        // touching the device and names the current owner.
        if (!services.Arbiter.TryAcquire(AudioOwner.Diagnostics))
        {
            return new DiagnosticResult(
                "AEC 自检",
                DiagnosticStatus.Skip,
                $"麦克风正被「{services.Arbiter.Current}」占用，跳过",
                null);
        }

        // The event handler appends under a lock on this list, and the snapshot after the wait
        // copies under the same lock. The copy therefore never interleaves with an append.
        var captured = new List<byte>();
        void Collect(byte[] frames)
        {
            lock (captured)
            {
                captured.AddRange(frames);
            }
        }

        // Subscribed before StartAsync so frames from the start of capture are collected;
        // unsubscribed in the outer finally.
        device.PcmCaptured += Collect;

        DiagnosticResult result;
        try
        {
            try
            {
                await device.StartAsync(cancellation);

                byte[] tone = TestTone.Sine(600, 8000, 440);
                // The tone bytes serve both as playback and as the reference level. Everything the
                // handler collects by the end of the wait is treated as echo.
                device.PlayPcm(tone);

                // A fixed 900 ms window for playback and capture. Cancellation here is rethrown
                // below and still runs the outer cleanup.
                await Task.Delay(900, cancellation);

                byte[] echo;
                lock (captured)
                {
                    echo = captured.ToArray();
                }

                double referenceRms = AecReport.Rms(tone);
                double echoRms = AecReport.Rms(echo);
                // Evaluate turns the reference and echo RMS into a suppression figure in dB and a
                // verdict.
                AecReport report = AecReport.Evaluate(referenceRms, echoRms);

                var lines = new[]
                {
                    $"测试音电平（直通）: {referenceRms:0}",
                    $"录到的残留电平    : {echoRms:0}",
                    $"抑制量            : {report.SuppressionDb:0.0} dB",
                    $"AEC 是否已启用    : {device.IsAecActive}",
                    $"录到字节          : {echo.Length}",
                    "设备错误          : " + (device.LastError ?? "无"),
                };
                string facts = string.Join("\n", lines);

                // Good passes, Weak is shown as Skip, Failed fails, and any other verdict skips as
                // an unmeasured run.
                result = report.Verdict switch
                {
                    AecVerdict.Good => new DiagnosticResult(
                        "AEC 自检",
                        DiagnosticStatus.Pass,
                        $"抑制 {report.SuppressionDb:0.0} dB，可以上全双工",
                        facts),
                    AecVerdict.Weak => new DiagnosticResult(
                        "AEC 自检",
                        DiagnosticStatus.Skip,
                        $"抑制 {report.SuppressionDb:0.0} dB，安静环境勉强可用",
                        facts),
                    AecVerdict.Failed => new DiagnosticResult(
                        "AEC 自检",
                        DiagnosticStatus.Fail,
                        $"抑制只有 {report.SuppressionDb:0.0} dB —— 小Ni 会一直打断自己，应退回半双工",
                        facts),
                    _ => new DiagnosticResult(
                        "AEC 自检",
                        DiagnosticStatus.Skip,
                        "没测出来（扬声器没出声或麦克风没收到）",
                        facts),
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates instead of being reported as a failed check. Other
                // exceptions fail with their type and message, using the device's LastError as the
                // facts.
                throw;
            }
            catch (Exception error)
            {
                result = new DiagnosticResult(
                    "AEC 自检",
                    DiagnosticStatus.Fail,
                    error.GetType().Name + ": " + error.Message,
                    device.LastError);
            }
        }
        finally
        {
            // Runs on every path, including when StartAsync threw. It stops the device, detaches
            // the handler, then releases the arbiter so later checks or dictation can take the
            // microphone.
            await device.StopAsync();
            device.PcmCaptured -= Collect;
            services.Arbiter.Release(AudioOwner.Diagnostics);
        }

        return result;
    }

    private static string Truncate(string text, int max)
    {
        // Keeps the first max UTF-16 characters and appends the original length, so the result is
        // longer than max by the suffix. Example: a 250-character message with max 200 keeps 200
        // characters and ends with 共 250 字符.
        if (text.Length > max)
        {
            return text.Substring(0, max) + $"…（共 {text.Length} 字符，已截断）";
        }

        return text;
    }

    private static string Describe(Exception error)
    {
        // For a BackendException the head also names the HTTP status and the backend error code,
        // or （无） when Error or its Code is null. Other exceptions show only type and message. The
        // stack trace is appended on its own line when present.
        string head = error is BackendException backendError
            ? $"{error.GetType().Name}(HTTP {backendError.StatusCode}, code={backendError.Error?.Code ?? "（无）"}): {error.Message}"
            : error.GetType().Name + ": " + error.Message;

        return error.StackTrace is null ? head : head + "\n" + error.StackTrace;
    }

    /// <summary>删探针 / 临时文件；吞掉 IO / 权限异常（目录或文件被安全软件锁住时诊断页不该再抛）。</summary>
    private static void TryDelete(string path)
    {
        // Only IOException and UnauthorizedAccessException are swallowed. A missing file is
        // skipped by the Exists check.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // 目标文件被别的进程短暂持有（杀毒 / 索引服务）：诊断路径吞掉。
        }
        catch (UnauthorizedAccessException)
        {
            // 目录 ACL 不允许删除：诊断路径吞掉。
        }
    }
}
