/*
 * Builds the ordered list of named diagnostic checks and implements each one. Every check either
 * runs a small live measurement or reads the state that services in AppServices recorded during
 * earlier use, and turns it into a DiagnosticResult: an Ok, Warn or Unknown status, a one-line
 * summary and a multi-line detail. Synchronous checks are wrapped in Task.FromResult, and only the
 * asynchronous ones receive the cancellation token. Most checks catch their own exceptions and
 * return them as a Warn result, formatted by Describe or shortened by Clip. The audio capture
 * object is shared state: the dictation self-test records into it, which replaces the numbers that
 * the audio capture check reports.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Zendalin.Core;
using Zendalin.Core.Audio;
using Zendalin.Core.Dictate;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.History;
using Zendalin.Core.Input;
using Zendalin.Platform;

namespace Zendalin.App;

/// <summary>
/// 编译进客户端的诊断：每一项 = 一个真实跑在你电脑上的小测量，不是「请确认 API 已启用」。
/// 没法务实现在客户端的项（控制台日志、API 鉴权、实际扣费、OTA 渠道）不在这里 ——
/// 见 `Zendalin.Core.Diagnostics.DiagnosticCheck` 类型注释里的说明。
/// </summary>
internal static class DiagnosticsCatalog
{
    /// <summary>
    /// 16000 samples per second × 1 channel × 2 bytes per 16-bit sample = 32000. Byte counts are
    /// divided by this to get seconds: 64000 bytes → 2.0 s, and 16000 bytes → 0.5 s.
    /// </summary>
    private const int BytesPerSecond = 32000;

    /// <summary>
    /// The list order is the display order. 音频采集 is placed before 听写自检 because the self-test
    /// overwrites the capture object's last bytes and peak. The audio check therefore shows the
    /// user's own last dictation only while the self-test has not yet run. dpiScale is captured by
    /// the lambda, so it keeps the value passed to Build.
    /// </summary>
    public static IReadOnlyList<DiagnosticCheck> Build(AppServices services, double dpiScale) =>
    [
        new("运行环境", _ => Task.FromResult(RunEnvironment(dpiScale))),
        new("存储目录", _ => Task.FromResult(StorageDirectory())),
        new("DPAPI 往返", _ => Task.FromResult(DpapiRoundTrip())),
        new("后端连通", ct => BackendReachable(services, ct)),
        new("登录态", _ => Task.FromResult(SessionState(services))),
        new("配额拉取", ct => QuotaFetch(services, ct)),
        new("全局热键", _ => Task.FromResult(Hotkey(services))),
        new("截屏上下文", ct => ScreenCaptureAsync(services, ct)),
        new("音频采集", _ => Task.FromResult(AudioCapture(services))),
        new("UIA 读上下文", _ => Task.FromResult(ContextRead(services))),
        new("文本注入", _ => Task.FromResult(TextInjection(services))),
        new("历史落盘", _ => Task.FromResult(HistoryPersistence(services))),
        new("系统静音", _ => Task.FromResult(SystemMute(services))),
        new("小Ni 会话", _ => Task.FromResult(VoiceDialogSession(services))),
        new("听写自检", ct => DictateSelfTest(services, ct)),
        new("AEC 自检", ct => AecSelfTest(services, ct)),
    ];

    /// <summary>系统、运行时、权限、DPI 与应用版本的一览。</summary>
    private static DiagnosticResult RunEnvironment(double dpiScale)
    {
        // Computed once so that the detail and the summary cannot disagree.
        var isAdmin = IsAdministrator();
        var version = VersionInfo.Display;
        var startup = App.Startup.Describe();
        // Each detail line is a fixed-width label followed by a value, joined with newlines into
        // one block.
        var detail = string.Join("\n",
            "OSDescription   : " + RuntimeInformation.OSDescription,
            "OSVersion       : " + Environment.OSVersion.VersionString,
            $"系统架构        : {RuntimeInformation.OSArchitecture}",
            $"进程架构        : {RuntimeInformation.ProcessArchitecture}",
            $"64 位操作系统   : {Environment.Is64BitOperatingSystem}",
            $"64 位进程       : {Environment.Is64BitProcess}",
            $"以管理员运行    : {isAdmin}",
            $"DPI 缩放        : {dpiScale:0.###}x（{dpiScale * 96:0} DPI）",
            $"Environment.Ver : {Environment.Version}",
            "FrameworkDesc   : " + RuntimeInformation.FrameworkDescription,
            "应用版本        : " + version,
            "启动耗时        : " + startup,
            $"进程到代码      : {App.ProcessToManagedMs}ms",
            $"CPU 核数        : {Environment.ProcessorCount}",
            "系统区域        : " + CultureInfo.CurrentCulture.Name);

        // For dpiScale 1.25 the summary shows "DPI 1.25x", and the detail shows "1.25x（120 DPI）"
        // because 1.25 × 96 = 120.
        var summary = $"{Environment.OSVersion.Version} · {(Environment.Is64BitProcess ? "64 位" : "32 位")}进程 · " +
            $"DPI {dpiScale:0.##}x · " + (isAdmin ? "以管理员运行" : "普通权限");

        // This check only reports facts, so it always returns Ok.
        return new DiagnosticResult("运行环境", DiagnosticStatus.Ok, summary, detail);
    }

    /// <summary>
    /// Any failure to query the identity or role gives false, so the environment report never fails
    /// because of this lookup.
    /// </summary>
    private static bool IsAdministrator()
    {
        try
        {
            // The identity is disposable, and `using` releases it once the role test has finished.
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 在 `%LOCALAPPDATA%\Ninan` 下真的写一个探针文件再读回来、删掉，顺带报登录态文件在不在。
    /// </summary>
    private static DiagnosticResult StorageDirectory()
    {
        // The folder under LocalApplicationData that holds session.bin; the session line below
        // reports on that file.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin");
        // The "N" format gives 32 hex digits with no hyphens. A fresh GUID per run keeps the probe
        // from colliding with a leftover or concurrent probe file.
        var probe = Path.Combine(dir, $"write-probe-{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateDirectory does nothing if the folder already exists, so this step only fails
            // when the folder cannot be created.
            Directory.CreateDirectory(dir);
            File.WriteAllText(probe, "zendalin");
            // The text is read back and compared with what was written below, so this step tests
            // actual file content and not just whether the write call returned.
            var readBack = File.ReadAllText(probe);
            // The probe is removed before the session file is inspected, so the detail can report
            // it as deleted.
            File.Delete(probe);

            var sessionFile = Path.Combine(dir, "session.bin");
            // Only existence and byte length are reported; the session file's content is never
            // read here.
            var sessionState = File.Exists(sessionFile)
                ? $"存在，{new FileInfo(sessionFile).Length} 字节"
                : "不存在（未登录时正常）";
            var detail = string.Join("\n",
                "目录        : " + dir,
                "登录态文件  : " + sessionFile,
                "            : " + sessionState,
                "写入探针    : " + probe + "（已删除）");

            // A mismatched read-back gives Warn rather than throwing, and keeps the same detail
            // text.
            return readBack == "zendalin"
                ? new DiagnosticResult("存储目录", DiagnosticStatus.Ok, "可创建、可读写", detail)
                : new DiagnosticResult("存储目录", DiagnosticStatus.Warn, "写进去的内容读回来不一样", detail);
        }
        catch (Exception ex)
        {
            // Cleanup runs on the failure path too. TryDelete swallows file-system errors, so the
            // original exception still appears in the result.
            TryDelete(probe);
            return new DiagnosticResult("存储目录", DiagnosticStatus.Warn, "创建或写入失败",
                "目录: " + dir + "\n" + Describe(ex));
        }
    }

    /// <summary>
    /// 用临时文件把一个假令牌经 DPAPI 加密写下、再读回来比对。不碰真正的登录态文件。
    /// </summary>
    private static DiagnosticResult DpapiRoundTrip()
    {
        // The probe lives in the temp folder with a unique name, so the real session file is never
        // written by this check.
        var probe = Path.Combine(Path.GetTempPath(), $"zendalin-dpapi-probe-{Guid.NewGuid():N}.bin");
        try
        {
            // A made-up token whose expiry is one hour after now, in Unix seconds, so the round
            // trip uses a future expiry.
            var written = new StoredToken(
                "diagnostic-probe-not-a-real-token",
                DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
                "probe@example.invalid",
                "13800138000",
                LoginMethod.Email);
            // One store instance writes; a second instance on the same path reads. The read
            // therefore goes through the path rather than reusing the object that wrote.
            new DpapiSessionTokenStore(probe).Set(written);
            // 0 is reported when no file appeared at the path after Set.
            var cipherBytes = File.Exists(probe) ? new FileInfo(probe).Length : 0L;

            var store = new DpapiSessionTokenStore(probe);
            var readBack = store.Get();
            // Clear runs on the success path. The finally block still deletes the file in case
            // anything remains.
            store.Clear();

            var detail = string.Join("\n",
                "探针文件    : " + probe,
                $"密文大小    : {cipherBytes} 字节",
                "读回内容    : " + (readBack is null ? "null" : "与写入一致：" + (readBack == written)),
                "",
                @"注意：这一项用的是临时文件，**不是** %LOCALAPPDATA%\Ninan\session.bin，",
                "跑诊断不会影响你的登录状态。");

            // A null read after a successful write is reported as Warn and checked before the
            // equality test.
            if (readBack is null)
                return new DiagnosticResult("DPAPI 往返", DiagnosticStatus.Warn, "写进去了但读不回来", detail);

            // The token that was read back is compared with the written one using ==. The result
            // text is Ok only when they match.
            return readBack == written
                ? new DiagnosticResult("DPAPI 往返", DiagnosticStatus.Ok, $"加密存取正常（密文 {cipherBytes} 字节）", detail)
                : new DiagnosticResult("DPAPI 往返", DiagnosticStatus.Warn, "读回来的内容和写进去的不一样", detail);
        }
        catch (Exception ex)
        {
            return new DiagnosticResult("DPAPI 往返", DiagnosticStatus.Warn, "执行出错",
                "探针文件: " + probe + "\n" + Describe(ex));
        }
        finally
        {
            // Runs on every path, including exceptions, so the temp probe never stays behind.
            TryDelete(probe);
        }
    }

    /// <summary>对后端 `/config` 发一次 GET，报状态码、耗时与截断后的响应体。</summary>
    private static async Task<DiagnosticResult> BackendReachable(AppServices services, CancellationToken ct)
    {
        var url = new Uri(services.Config.BaseUrl, "/config");
        // By default GetAsync finishes only after the response body has been buffered, so the
        // measured time includes the download.
        var sw = Stopwatch.StartNew();
        try
        {
            using var response = await services.Http.GetAsync(url, ct).ConfigureAwait(false);
            sw.Stop();
            // The body is read in full but shown clipped to 600 characters in the detail.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var detail = string.Join("\n",
                $"URL     : {url}",
                $"状态码  : {(int)response.StatusCode} {response.StatusCode}",
                $"耗时    : {sw.ElapsedMilliseconds} ms",
                "响应体  : " + Clip(body, 600));
            var summary = $"HTTP {(int)response.StatusCode} · {sw.ElapsedMilliseconds} ms";
            // Any reply counts as reachable. A non-success status code only lowers the result to
            // Warn.
            return new DiagnosticResult("后端连通",
                response.IsSuccessStatusCode ? DiagnosticStatus.Ok : DiagnosticStatus.Warn, summary, detail);
        }
        catch (Exception ex)
        {
            // This catch also handles cancellation and timeouts, so they are reported as 连不上
            // together with the elapsed time.
            sw.Stop();
            return new DiagnosticResult("后端连通", DiagnosticStatus.Warn, "连不上",
                $"URL: {url}\n耗时: {sw.ElapsedMilliseconds} ms\n{Describe(ex)}");
        }
    }

    /// <summary>当前登录态：登录方式、账号、到期时间与令牌长度（令牌内容不打印）。</summary>
    private static DiagnosticResult SessionState(AppServices services)
    {
        // With no stored token the check returns Unknown, and only the token file path goes into
        // the detail.
        var token = services.Tokens.Get();
        if (token is null)
            return new DiagnosticResult("登录态", DiagnosticStatus.Unknown, "还没登录",
                "登录态文件: " + services.Tokens.Path + "\n（登录之后再跑一次诊断，这一项才有内容）");

        // Both values are Unix seconds. A token whose ExpiresAt equals now already counts as
        // expired.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var expired = token.ExpiresAt <= now;
        // The token value itself is never printed; only its length in characters is shown.
        var detail = string.Join("\n",
            "登录态文件  : " + services.Tokens.Path,
            "登录方式    : " + (token.Method?.ToString() ?? "未知"),
            "手机号      : " + (token.Phone ?? "（无）"),
            "邮箱        : " + (token.Email ?? "（无）"),
            $"到期(Unix)  : {token.ExpiresAt:0}",
            "到期(本地)  : " + UnixTimeFormat.Local(token.ExpiresAt),
            $"令牌长度    : {token.Token.Length} 字符（内容不打印）");

        // The summary names the account by phone, then by email, and falls back to 账号未知.
        if (!expired)
            return new DiagnosticResult("登录态", DiagnosticStatus.Ok,
                "已登录（" + (token.Phone ?? token.Email ?? "账号未知") + "），有效期至 " +
                UnixTimeFormat.Local(token.ExpiresAt), detail);

        return new DiagnosticResult("登录态", DiagnosticStatus.Warn, "登录已过期，需要重新登录", detail);
    }

    /// <summary>已登录时真的拉一次配额，报档位、日 / 周用量与绑定渠道。</summary>
    private static async Task<DiagnosticResult> QuotaFetch(AppServices services, CancellationToken ct)
    {
        // Only the token's presence is checked, not its expiry. An expired token still leads to a
        // real request, and any error from it is reported as 拉取失败.
        if (services.Tokens.Get() is null)
            return new DiagnosticResult("配额拉取", DiagnosticStatus.Unknown, "还没登录，跳过",
                "登录之后再跑一次诊断，这一项才会真的发请求。");

        var sw = Stopwatch.StartNew();
        try
        {
            // The quota response supplies tier, daily and weekly usage, display name and bound
            // channels. All of them go into the detail.
            var quota = await services.Backend.GetQuotaAsync(ct).ConfigureAwait(false);
            sw.Stop();
            var detail = string.Join("\n",
                $"耗时      : {sw.ElapsedMilliseconds} ms",
                "tier      : " + quota.Tier,
                "不限      : " + (quota.Unlimited
                    ? "是（下面两行的 上限 / 剩 是后端给老版本看的数，本版不用、界面显示「无限」）"
                    : "否"),
                $"日        : 已用 {quota.Daily.Used} / 上限 {quota.Daily.Limit} / 剩 {quota.Daily.Remaining} / 重置 {quota.Daily.ResetAt}",
                $"周        : 已用 {quota.Weekly.Used} / 上限 {quota.Weekly.Limit} / 剩 {quota.Weekly.Remaining} / 重置 {quota.Weekly.ResetAt}",
                "昵称      : " + (quota.DisplayName ?? "（未设置）"),
                $"已绑渠道  : Apple={quota.Channels.Apple} 手机={quota.Channels.Phone ?? "（无）"} 邮箱={quota.Channels.Email ?? "（无）"}");

            // When the quota is unlimited, limit and remaining are left out of the summary and
            // only today's usage is shown.
            var summary = quota.Unlimited
                ? $"{quota.Tier} · 今日已用 {quota.Daily.Used}（额度不限）· {sw.ElapsedMilliseconds} ms"
                : $"{quota.Tier} · 今日剩 {quota.Daily.Remaining}/{quota.Daily.Limit} · {sw.ElapsedMilliseconds} ms";
            return new DiagnosticResult("配额拉取", DiagnosticStatus.Ok, summary, detail);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new DiagnosticResult("配额拉取", DiagnosticStatus.Warn, "拉取失败",
                $"耗时: {sw.ElapsedMilliseconds} ms\n{Describe(ex)}");
        }
    }

    /// <summary>
    /// 最近一次小Ni 会话里连接 / 上行发送抛出的异常消息，以及下行解码静默跳过的坏包计数。
    /// 存的永远是**上一场**会话的结果。
    /// </summary>
    private static DiagnosticResult VoiceDialogSession(AppServices services)
    {
        // Until a voice dialog has run once there is nothing to report, so the check returns
        // Unknown.
        if (!services.VoiceDialogEverRan)
            return new DiagnosticResult("小Ni 会话", DiagnosticStatus.Unknown,
                "还没打开过小Ni（`Ctrl+Win+N` 或首页瓦片）—— 用过一次再回来看这一项",
                "打开小Ni、说完话把浮窗关掉之后，这一项会报那一场会话的链路错误与坏包数。");

        // Both values belong to the previous session, as recorded by AppServices.
        var lastError = services.LastVoiceDialogError;
        var droppedPackets = services.LastVoiceDialogDroppedPackets;
        var detail = string.Join("\n",
            $"上次链路错误    : {lastError ?? "（无）"}",
            $"上次丢弃的坏包  : {droppedPackets}",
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
            "  · 数字持续走高（几十个以上）而不是偶发一两个，才值得怀疑网络质量。");

        // A link error takes priority over packet counts and is the only path that gives Warn.
        if (lastError != null)
            return new DiagnosticResult("小Ni 会话", DiagnosticStatus.Warn,
                "上一场小Ni 会话出过链路错误：" + Clip(lastError, 200), detail);

        // Dropped packets never lower the status. Zero and any positive count both give Ok; only
        // the summary wording differs.
        if (droppedPackets <= 0)
            return new DiagnosticResult("小Ni 会话", DiagnosticStatus.Ok,
                "链路正常，没有坏包", detail);

        return new DiagnosticResult("小Ni 会话", DiagnosticStatus.Ok,
            $"链路正常，上一场丢了 {droppedPackets} 个坏包（个位数是正常的网络噪声）", detail);
    }

    /// <summary>
    /// 让「历史丢了吗」变成可验证的事实：文件位置、当前条数、上次落盘时间，
    /// 以及历史存储自身和上游各自的最近一次错误。
    /// </summary>
    private static DiagnosticResult HistoryPersistence(AppServices services)
    {
        // Load() reads the whole history just to count the entries, so the count reflects what is
        // stored now.
        var store = services.History;
        var count = store.Load().Count;
        // Null means no save has succeeded during this run; the same text is reused in the Unknown
        // summary.
        var lastSave = store.LastSaveAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "本次运行还没成功写过";
        var detail = string.Join("\n",
            $"文件        : {store.Path}",
            $"当前条数    : {count}",
            $"上次落盘    : {lastSave}",
            $"上次写入条数: {store.LastSavedCount}",
            $"store 错误  : {store.LastError ?? "无"}",
            $"上游错误    : {services.LastHistoryError ?? "无"}");

        // Priority: the store's own disk error first, then the upstream error, then a successful
        // save (Ok), otherwise Unknown.
        if (store.LastError is { } diskError)
            return new DiagnosticResult("历史落盘", DiagnosticStatus.Warn, diskError, detail);

        if (services.LastHistoryError is { } upstream)
            return new DiagnosticResult("历史落盘", DiagnosticStatus.Warn, upstream, detail);

        if (store.LastSaveAt is not null)
            return new DiagnosticResult("历史落盘", DiagnosticStatus.Ok,
                $"上次落盘 {lastSave}，当前 {count} 条", detail);

        return new DiagnosticResult("历史落盘", DiagnosticStatus.Unknown,
            $"本次运行还没写过（当前 {count} 条）", detail);
    }

    /// <summary>
    /// 录音时被压低的系统音量有没有还原、提示音有没有出错。只报当前状态与最近一次错误。
    /// </summary>
    private static DiagnosticResult SystemMute(AppServices services)
    {
        // Both objects only report state they have already recorded; this check changes no volume.
        var muter = services.AudioMuter;
        var sounds = services.Sounds;
        var detail = string.Join("\n",
            $"当前是否被我们压低音量: {(muter.IsMuted ? "是" : "否")}",
            $"压低/还原错误        : {muter.LastError ?? "无"}",
            $"提示音错误        : {sounds.LastError ?? "无"}");

        // A mute or restore error wins. Errors from the prompt sound appear only in the detail and
        // never change the status.
        if (muter.LastError is { } muteError)
            return new DiagnosticResult("系统静音", DiagnosticStatus.Warn, muteError, detail);

        // Still muted while no error is recorded means the volume was not restored, which is
        // reported as Warn.
        return muter.IsMuted
            ? new DiagnosticResult("系统静音", DiagnosticStatus.Warn,
                "系统音量仍处于被 Zendalin 压低的状态（录音已结束却没还原）", detail)
            : new DiagnosticResult("系统静音", DiagnosticStatus.Ok, "未压低，无残留", detail);
    }

    /// <summary>
    /// 设置里开着时真的截一张前台窗口的图，只报大小，不保存也不显示内容。
    /// </summary>
    private static async Task<DiagnosticResult> ScreenCaptureAsync(AppServices services, CancellationToken ct)
    {
        // A missing preference key counts as enabled, because the default passed in is true.
        var enabled = services.Preferences.Load()
            .Bool("zendalin.windows.appContextEnabled", true);
        // This detail is shared by every outcome below, including the disabled and exception
        // cases.
        var detail = string.Join('\n',
            $"设置里的开关  : {(enabled ? "开" : "关")}",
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
            "  · 截不到**不会**让说说失败，只是那次没有背景参考图。");

        // When the setting is off, no capture is attempted and the result is Unknown, not a
        // failure.
        if (!enabled)
            return new DiagnosticResult("截屏上下文", DiagnosticStatus.Unknown,
                "开关是关的 —— 说说不会截图（这是设置里的选择，不是故障）", detail);

        try
        {
            // Only the JPEG's length is used; the image is dropped after this method. The KB value
            // uses integer division, so 150000 bytes shows as 146 KB.
            var jpeg = await services.ScreenCapture.CaptureForegroundAsync(ct);
            // No image (null) gives Unknown because the caller falls back to text-only context;
            // only an exception gives Warn.
            return jpeg is null
                ? new DiagnosticResult("截屏上下文", DiagnosticStatus.Unknown,
                    "这次没截到（当前前台窗口可能太小或不可截）—— 说说会静默降级成纯文本上下文", detail)
                : new DiagnosticResult("截屏上下文", DiagnosticStatus.Ok,
                    $"截到了，JPEG {jpeg.Length / 1024} KB", detail);
        }
        catch (Exception ex)
        {
            // This also catches cancellation, so a cancelled capture is reported as an exception
            // result.
            return new DiagnosticResult("截屏上下文", DiagnosticStatus.Warn,
                "截屏抛异常：" + ex.GetType().Name + ": " + Clip(ex.Message, 160), detail);
        }
    }

    /// <summary>
    /// 键盘钩子有没有装上、最近一次错误、当前的听写触发方式与组合键。
    /// 只报配置与状态，不报按键内容。
    /// </summary>
    private static DiagnosticResult Hotkey(AppServices services)
    {
        var hotkeys = services.Hotkeys;
        var installed = hotkeys.IsHookInstalled;
        var error = hotkeys.LastError;
        // The double-tap window, shown rounded to whole milliseconds, e.g. 400.0 → "400 ms".
        var windowMs = hotkeys.Window.TotalMilliseconds;
        // Every entry in HotkeyCombo.Defaults goes through ActionName. An action value that
        // ActionName does not map throws there, and that exception escapes this check.
        var combos = string.Join("、",
            HotkeyCombo.Defaults.Select(kv => ActionName(kv.Key) + " " + kv.Value.DisplayText));
        // When a Ctrl+Win chord was last voided, its first item and its time (converted to local
        // and shown as HH:mm:ss) are shown; otherwise 没有.
        var lastVoid = hotkeys.LastChordVoid is { } chordVoid
            ? $"{chordVoid.Item1}（{chordVoid.Item2.ToLocalTime():HH:mm:ss}）"
            : "（没有）";
        // Besides the recorded state, the detail carries static reading notes for both gestures
        // and the combo keys.
        var detail = string.Join("\n",
            $"钩子已装上    : {installed}",
            $"听写触发方式  : {services.DictateShortcutDisplay()}",
            $"双击窗口      : {windowMs:0} ms",
            $"组合键        : {combos}",
            $"最近一次错误  : {error ?? "（无）"}",
            $"最近一次 Ctrl+Win 没算数 : {lastVoid}",
            $"按键状态纠正次数 : {hotkeys.StuckModifierRecoveries}",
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
            "  · 组合键没反应而听写有反应 ⇒ 钩子是好的，问题在说说那条链路。");

        // Without the hook the result is Warn; the summary adds the recorded error when there is
        // one.
        if (!installed)
            return new DiagnosticResult("全局热键", DiagnosticStatus.Warn,
                error is null
                    ? "钩子没装上（没留下原因）—— 双击 Ctrl 一定不会有任何反应"
                    : "钩子没装上，双击 Ctrl 一定不会有反应：" + Clip(error, 200),
                detail);

        // An installed hook is Ok even when an error was recorded; the error only changes the
        // summary text.
        return new DiagnosticResult("全局热键", DiagnosticStatus.Ok,
            error is null
                ? $"钩子已装上（双击窗口 {windowMs:0} ms）。双击 Ctrl 若仍没反应，问题在判定或后面的链路，不在钩子"
                : "钩子已装上，但留了一条错误：" + Clip(error, 160), detail);
    }

    /// <summary>
    /// Maps each HotkeyAction to its display name. Any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string ActionName(HotkeyAction action) => action switch
    {
        HotkeyAction.Dictate => "听写",
        HotkeyAction.Speak => "说说",
        HotkeyAction.Translate => "翻译",
        HotkeyAction.VoiceDialog => "小Ni",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
    };

    /// <summary>
    /// Reads the statistics that the capture service kept from its last recording; nothing is
    /// recorded here.
    /// </summary>
    private static DiagnosticResult AudioCapture(AppServices services)
    {
        var capture = services.Capture;
        var devices = capture.DeviceCount;
        var bytes = capture.LastCaptureBytes;
        var peak = capture.LastCapturePeak;
        var error = capture.LastError;
        // Seconds are derived from the byte count, e.g. 48000 bytes / 32000 = 1.5 s.
        var seconds = bytes / (double)BytesPerSecond;
        var detail = string.Join("\n",
            $"录音设备数    : {devices}",
            $"上次采集字节  : {bytes}（约 {seconds:0.0} 秒 @ 16000 Hz 单声道 16 bit）",
            $"上次采集峰值  : {peak} / 32767",
            $"此刻正在采集  : {capture.IsCapturing}",
            $"最近一次错误  : {error ?? "（无）"}",
            "",
            "读法：",
            "  · 峰值 0 而字节数正常 ⇒ 麦克风在录，但录进来的全是数字零。去",
            "    「设置 → 隐私和安全性 → 麦克风」看有没有拦下桌面应用，再看麦克风",
            "    是不是被静音了、或者输入音量拉到了 0。**不是网络问题，也不是编码问题。**",
            "  · 字节数 0 ⇒ 采集回调一次都没来（设备打不开 / 被别的程序独占）。",
            "  · 峰值只有几百 ⇒ 录到了但很轻，转写多半是空的：离麦近些、把输入音量调大。",
            "",
            "⚠\uFE0F 本页最后那项「听写自检」会真的录 500 毫秒 —— 它跑完之后，上面这三个",
            "数字就变成自检那一次的了。**要看你真实那次听写的数字，看第一次跑诊断的结果。**");

        // Checks run in order: a negative device count (enumeration failed), zero devices, zero
        // bytes, zero peak, a recorded error, and finally Ok.
        if (devices < 0)
            return new DiagnosticResult("音频采集", DiagnosticStatus.Warn,
                "枚举录音设备就失败了：" + Clip(error ?? "（没留下原因）", 200), detail);

        if (devices == 0)
            return new DiagnosticResult("音频采集", DiagnosticStatus.Warn,
                "系统里一个录音设备都没有 —— 插上麦克风或耳机再试，现在录不到任何东西", detail);

        // No bytes plus an error is Warn. No bytes and no error is Unknown, because capture may
        // simply never have run.
        if (bytes == 0)
        {
            if (error is not null)
                return new DiagnosticResult("音频采集", DiagnosticStatus.Warn,
                    "上次一个字节都没采到：" + Clip(error, 200), detail);

            return new DiagnosticResult("音频采集", DiagnosticStatus.Unknown,
                $"还没采过音（有 {devices} 个录音设备）。刚做过听写才看到这一行的话，" +
                "那就是采集回调一个字节都没来 —— 请看下面「听写自检」那一项，它会当场录一次给你看",
                detail);
        }

        // Bytes arrived but every sample was zero. That points to a muted or blocked microphone
        // rather than a missing device.
        if (peak == 0)
            return new DiagnosticResult("音频采集", DiagnosticStatus.Warn,
                $"录到了 {bytes} 字节（约 {seconds:0.0} 秒）但峰值是 0，全是静音 —— " +
                "麦克风可能被系统隐私设置拦下或已静音，去「设置 → 隐私和安全性 → 麦克风」查",
                detail);

        // Audio that has a nonzero peak but a recorded error is still Warn, because the recording
        // may be incomplete.
        if (error is not null)
            return new DiagnosticResult("音频采集", DiagnosticStatus.Warn,
                $"录到了 {bytes} 字节但中途出过错，这段音频可能是残缺的：{Clip(error, 200)}", detail);

        return new DiagnosticResult("音频采集", DiagnosticStatus.Ok,
            $"上次录到 {bytes} 字节（约 {seconds:0.0} 秒），峰值 {peak}/32767 —— 麦克风是通的", detail);
    }

    /// <summary>
    /// 报「读到了什么、从哪读到的」——来源（TextPattern / ValuePattern / 读不到）、读到的量、
    /// 耗时、超时次数与最近一次失败的原因。只给长度，从不回传内容本身。
    /// </summary>
    private static DiagnosticResult ContextRead(AppServices services)
    {
        // All values come from the text target's record of its last read; only lengths and sources
        // are shown, never the text.
        var target = services.TextTarget;
        var source = target.LastReadSource;
        var detail = string.Join("\n",
            $"上次读的来源  : {source}",
            $"上次读到字符  : {target.LastReadChars}（前文 + 后文 + 选中，只算长度不含内容）",
            $"上次读耗时    : {target.LastReadMillis} ms（超时上限 {UiaTextTarget.DefaultReadTimeout.TotalMilliseconds:0} ms）",
            $"累计超时次数  : {target.ReadTimeoutCount}",
            $"上次可写性    : {target.LastFocusWritability}",
            $"上次投递前探测: {target.LastFocusProbe}",
            $"上次焦点      : {target.LastFocusDescription}",
            $"焦点进程 id   : {target.LastFocusProcessId}（本进程 = {target.LastFocusIsOwnProcess}）",
            $"最近一次错误  : {target.LastError ?? "（无）"}",
            "",
            "读法：",
            "  · TextPattern = 最好的一档，拿得到光标位置，前后文都是真的（记事本、Word）。",
            "  · ValuePattern = 只拿得到整个框的值，**后文必定为空**（很多网页输入框）。",
            "  · NoPattern    = 有焦点但控件不吐文本。**微信 PC 版恒在这一档，是常态不是故障** ——",
            "    它只影响「听写时能不能参考上下文」，不影响文字能不能插进去。",
            "  · 耗时逼近上限、超时次数一直涨 ⇒ 上下文会静默退化成永远为空，且不会报任何错。",
            "",
            "这一项与「文本注入」是两件事，别混：读不到 ≠ 插不进去。");

        // Each known read source maps to a fixed status and summary. Any other value, including a
        // failed read, falls to the last arm as Warn with LastError.
        return source switch
        {
            UiaReadSource.Never => new DiagnosticResult("UIA 读上下文", DiagnosticStatus.Unknown,
                "还没读过上下文 —— 先在记事本里做一次听写，再回来跑这一页", detail),
            UiaReadSource.TextPattern => new DiagnosticResult("UIA 读上下文", DiagnosticStatus.Ok,
                $"上次走 TextPattern（最好的一档，前后文都是真的），读到 {target.LastReadChars} 字，用了 {target.LastReadMillis} ms", detail),
            UiaReadSource.ValuePattern => new DiagnosticResult("UIA 读上下文", DiagnosticStatus.Ok,
                $"上次走 ValuePattern（只拿得到整框的值，后文必定为空），读到 {target.LastReadChars} 字，用了 {target.LastReadMillis} ms", detail),
            UiaReadSource.NoPattern => new DiagnosticResult("UIA 读上下文", DiagnosticStatus.Ok,
                "上次那个控件两个 pattern 都不支持，读不到上下文 —— 微信这类自绘控件就是这样，**这不是故障，也不影响插入**", detail),
            UiaReadSource.Password => new DiagnosticResult("UIA 读上下文", DiagnosticStatus.Ok,
                "上次焦点是密码框 —— 故意一个字都不读，投递也不会往里粘（文字只留在剪贴板里）", detail),
            UiaReadSource.NoFocusedElement => new DiagnosticResult("UIA 读上下文", DiagnosticStatus.Unknown,
                "上次读的那一刻桌面上没有键盘焦点 —— 先点进一个输入框再听写，这一项才测得到东西", detail),
            UiaReadSource.TimedOut => new DiagnosticResult("UIA 读上下文", DiagnosticStatus.Warn,
                $"上次读超时了（{UiaTextTarget.DefaultReadTimeout.TotalMilliseconds:0} ms，累计 {target.ReadTimeoutCount} 次）—— " +
                $"听写照常能用，但那一次没有上下文。请告诉我当时是哪个应用（Chrome / Electron 类首次特别慢）", detail),
            _ => new DiagnosticResult("UIA 读上下文", DiagnosticStatus.Warn,
                "上次读上下文抛异常了：" + Clip(target.LastError ?? "（没留下原因）", 200), detail),
        };
    }

    /// <summary>
    /// 报「最近一次文字有没有真的落进写入端」——投递结果、剪贴板核对、发键时的前台窗口、
    /// 注入事件数与原剪贴板的还原结果。只给结论与计数，**绝不回传听写内容本身**。
    /// </summary>
    private static DiagnosticResult TextInjection(AppServices services)
    {
        // Reads the text target's record of its last delivery; no text is sent by this check.
        var target = services.TextTarget;
        var outcome = target.LastDeliveryOutcome;
        var injected = target.LastSendInputCount;
        var restore = target.LastClipboardRestore;
        // A negative injected count means Ctrl+V was not sent at all; otherwise it is shown
        // against the expected 4.
        var detail = string.Join("\n",
            $"上次投递结果    : {outcome?.ToString() ?? "（还没投递过）"}",
            $"上次投递字数    : {target.LastDeliveredChars}（只算长度，不含内容）",
            $"SendInput 注入数: {(injected >= 0 ? $"{injected} / 4" : "-1（这次没发 Ctrl+V）")}",
            $"剪贴板写入核对  : {target.LastClipboardWriteVerified}",
            $"核对阶段异常    : {target.LastClipboardVerifyError ?? "（无）"}",
            $"发键时前台窗口  : {target.LastForegroundProcess}（{(target.LastForegroundIsOwn ? "**是 Zendalin 自己**" : "不是我们")}）",
            $"投递中前台变过  : {target.LastForegroundChanged}",
            $"投递前焦点探测  : {target.LastFocusProbe}",
            $"等修饰键松开    : {target.LastModifierWaitMillis} ms（上限 {PasteTiming.ModifierReleaseTimeout.TotalMilliseconds:0} ms）",
            $"原剪贴板还原    : {restore}",
            $"原剪贴板格式    : {target.LastOriginalClipboardFormats}",
            $"焦点在本进程    : {target.LastFocusIsOwnProcess}",
            $"累计剪贴板重试  : {target.ClipboardRetryCount}（微信一类监听剪贴板的应用抢开剪贴板，重试几乎总能成功）",
            $"最近一次错误    : {target.LastError ?? "（无）"}",
            "",
            $"投递走的是「写剪贴板 → 等 Win/Alt/Shift 松开 + 停 {PasteTiming.SettleBeforePaste.TotalMilliseconds:0} 毫秒 → " +
            $"发 Ctrl+V → {PasteTiming.ClipboardRestoreDelay.TotalMilliseconds:0} 毫秒后在后台把你原来的剪贴板还回去」。",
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
            "它留得住前面几十次，而这一页只有最后一次。");

        // Checks run in order: never delivered, pasted into our own process, foreground changed,
        // partial injection, Failed, clipboard not verified, copied-only, then full paste.
        if (outcome is null)
            return new DiagnosticResult("文本注入", DiagnosticStatus.Unknown,
                "还没投递过文字 —— 先在记事本里做一次听写，再回来跑这一页", detail);

        // Either foreground ownership or focus in our own process is enough for this Warn.
        if (target.LastForegroundIsOwn || target.LastFocusIsOwnProcess)
            return new DiagnosticResult("文本注入", DiagnosticStatus.Warn,
                "上次发 Ctrl+V 的时候前台是 Zendalin 自己（" + target.LastForegroundProcess +
                "）—— 那段文字粘进了我们自己的界面。听写前先点回你要写字的那个应用；" +
                "如果你并没有点我们的窗口，请把这一页发我", detail);

        if (target.LastForegroundChanged)
            return new DiagnosticResult("文本注入", DiagnosticStatus.Warn,
                "上次投递过程中前台窗口变过 —— Ctrl+V 很可能落到了别的窗口上。" +
                "请把这一页发我，并告诉我当时屏幕上还有什么（输入法候选窗、通知、另一个常驻小工具）", detail);

        // The -1 case (no Ctrl+V sent) is excluded here, so copy-only deliveries do not count as
        // blocked.
        if (injected >= 0 && injected != 4)
            return new DiagnosticResult("文本注入", DiagnosticStatus.Warn,
                $"SendInput 只注入了 {injected}/4 个事件 —— Ctrl+V 可能被输入法（搜狗 / 微软拼音）或 UIPI 拦下了。" +
                "文字还在剪贴板里，手动按 Ctrl+V 能粘出来", detail);

        // Failed is checked after the injection count, so a partial injection is reported as that
        // first.
        if (outcome == TextDeliveryOutcome.Failed)
            return new DiagnosticResult("文本注入", DiagnosticStatus.Warn,
                "上次投递失败，文字既没插入也没进剪贴板：" + Clip(target.LastError ?? "（没留下原因）", 200), detail);

        // A failed read-back check after a write is Warn, because what gets pasted may differ from
        // the dictation.
        if (!target.LastClipboardWriteVerified)
            return new DiagnosticResult("文本注入", DiagnosticStatus.Warn,
                "写进剪贴板后读回来的内容对不上 —— 多半有剪贴板管理器在改写，粘出来的可能不是听写结果", detail);

        // The lossy note is added to both Ok summaries below when the original clipboard could not
        // be fully restored.
        var lossy = restore is ClipboardRestoreState.ClearedNonText or ClipboardRestoreState.ClearedUnknown
            ? $"（顺带：你原来剪贴板里的 {target.LastOriginalClipboardFormats} 被清空了，这是已知的有损降级）"
            : "";
        // Any outcome that reaches here and is not Pasted counts as a successful copy and gives
        // Ok.
        if (outcome != TextDeliveryOutcome.Pasted)
            return new DiagnosticResult("文本注入", DiagnosticStatus.Ok,
                $"上次走的是「已复制」（探测 = {target.LastFocusProbe}），{target.LastDeliveredChars} 字留在剪贴板里 —— 这是成功不是失败{lossy}", detail);

        return new DiagnosticResult("文本注入", DiagnosticStatus.Ok,
            $"上次 Ctrl+V 的 4 个事件全部注入成功，投递了 {target.LastDeliveredChars} 字{lossy}", detail);
    }

    /// <summary>
    /// `%LOCALAPPDATA%\Ninan\delivery.log` 的地址，只为写进诊断里好让人找到它。
    /// 取不到系统目录时退回字面量。
    /// </summary>
    private static string DeliveryLogPath()
    {
        // Only builds the path to show in the detail; the file is not opened or checked.
        try
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zendalin", "delivery.log");
        }
        catch (Exception)
        {
            // If the system folder lookup throws, a literal path with the environment variable
            // unexpanded is shown instead.
            return @"%LOCALAPPDATA%\Ninan\delivery.log";
        }
    }

    /// <summary>
    /// **真的录 500 毫秒**，报字节数与峰值，再打包成 WAV、编成 opus——
    /// 不上传、不保存，验的是听写链路的采集与编码两段。
    /// </summary>
    private static async Task<DiagnosticResult> DictateSelfTest(AppServices services, CancellationToken ct)
    {
        // The same capture object that AudioCapture reports on, so this test replaces its
        // last-capture numbers.
        var capture = services.Capture;
        // 听写占着麦克风时跳过：自检要开同一个设备，会把正在录的那一段抢走。
        if (services.Dictation.State.Stage != DictateStage.Idle || capture.IsCapturing)
        {
            // Names the busy stage. If the stage is Idle but capture is running, the default text
            // is used.
            var busy = services.Dictation.State.Stage switch
            {
                DictateStage.Recording => "正在录音",
                DictateStage.Uploading => "正在上传",
                DictateStage.Injecting => "正在写入",
                _ => "麦克风正被占用",
            };
            return new DiagnosticResult("听写自检", DiagnosticStatus.Unknown,
                "这一项跳过 —— 此刻" + busy + "，它要开麦，跑下去会把你正在录的那一段抢走",
                $"听写阶段: {services.Dictation.State.Stage}\n正在采集: {capture.IsCapturing}\n\n" +
                "等听写结束（屏幕底部的小窗收起来）之后，回到这一页点「全部重跑」。");
        }

        // If the device fails to start, IsCapturing stays false and the method returns without
        // calling Stop.
        capture.Start();
        if (!capture.IsCapturing)
            return new DiagnosticResult("听写自检", DiagnosticStatus.Warn,
                "麦克风打不开：" + Clip(capture.LastError ?? "（没留下原因）", 220),
                $"录音设备数: {capture.DeviceCount}\n" +
                "麦克风打不开时听写一定没反应。常见原因：没有录音设备、被别的程序独占、被系统隐私设置拦下。");

        byte[] pcm;
        try
        {
            // Cancellation ends the wait early. The finally block still stops capture, and the
            // exception then propagates out of this method.
            await Task.Delay(500, ct).ConfigureAwait(false);
        }
        finally
        {
            // 不论有没有跑完都停下，绝不能留下一个一直开着的麦克风。
            pcm = capture.Stop();
        }

        // Read after Stop, so they describe this 500 ms recording.
        var peak = capture.LastCapturePeak;
        var error = capture.LastError;

        // Wraps the raw PCM as a 16000 Hz mono WAV, matching the rate assumed by BytesPerSecond.
        var wav = WavWriter.FromPcm16(pcm, 16000, 1);
        // Null means the opus encoding failed; this is checked after the capture results.
        var cloudPayload = OpusAudioEncoder.EncodeWav(wav);
        // Shown with two decimals, e.g. 15360 bytes → 0.48 s.
        var seconds = pcm.Length / (double)BytesPerSecond;
        var detail = string.Join("\n",
            "录音时长设定  : 500 ms",
            $"实际采到 PCM  : {pcm.Length} 字节（约 {seconds:0.00} 秒）",
            $"峰值          : {peak} / 32767",
            $"打包成 WAV    : {wav.Length} 字节",
            $"编码成 opus   : {(cloudPayload is null ? "失败（返回 null）" : $"{cloudPayload.Length} 字节")}",
            $"采集期间错误  : {error ?? "（无）"}",
            "",
            "这一项做了什么：打开麦克风录 500 毫秒 → 停下 → 数字节数和峰值 → 打成 WAV →",
            "编成 opus。**不上传、不保存、不联网**，录到的声音算完这几个数就丢掉了。",
            "它是在不惊动服务器的前提下，一次验完听写链路前两段的最省事办法。",
            "",
            "⚠\uFE0F 跑完这一项之后，上面「音频采集」那三个数字就变成这 500 毫秒的了。",
            "⚠\uFE0F 跑诊断的时候别同时双击 Ctrl —— 两边会抢同一个麦克风。");

        // Priority: no bytes, then zero peak, then encoder failure. Only when all three pass is
        // the result Ok.
        if (pcm.Length == 0)
            return new DiagnosticResult("听写自检", DiagnosticStatus.Warn,
                "麦克风开起来了，但 500 毫秒里一个字节都没录到 —— 采集回调根本没来" +
                (error is null ? "" : "：" + Clip(error, 200)), detail);

        if (peak == 0)
            return new DiagnosticResult("听写自检", DiagnosticStatus.Warn,
                $"录到了 {pcm.Length} 字节但峰值是 0，全是静音 —— " +
                "麦克风可能被系统隐私设置拦下或已静音。去「设置 → 隐私和安全性 → 麦克风」查，再对着麦说句话点一次「全部重跑」",
                detail);

        if (cloudPayload is null)
            return new DiagnosticResult("听写自检", DiagnosticStatus.Warn,
                $"录到 {pcm.Length} 字节、峰值 {peak}，但 opus 编码失败 —— " +
                "听写会退回上传更大的 WAV（更慢更费流量，但仍然能用）。这一条请一定告诉我",
                detail);

        return new DiagnosticResult("听写自检", DiagnosticStatus.Ok,
            $"开麦 500 毫秒：录到 {pcm.Length} 字节、峰值 {peak}/32767、编出 {cloudPayload.Length} 字节 opus —— " +
            "采集和编码两段都通了（这一项会真的开麦，但不上传也不保存）",
            detail);
    }

    /// <summary>
    /// 放一段测试音、同时录音，按录到的残留电平估算回声抑制量，判断能不能上全双工。
    /// 麦克风被别的归属者占着时跳过。
    /// </summary>
    private static async Task<DiagnosticResult> AecSelfTest(AppServices services, CancellationToken ct)
    {
        // The arbiter grants the microphone to one owner at a time. If the voice-dialog owner
        // cannot be acquired, the test is skipped and the detail is null.
        var device = services.VoiceAudio;
        if (!services.Arbiter.TryAcquire(AudioOwner.VoiceDialog))
            return new DiagnosticResult("AEC 自检", DiagnosticStatus.Unknown,
                $"麦克风正被「{services.Arbiter.Current}」占用，跳过", null);

        var captured = new List<byte>();
        // The lock guards the list for both the event appends and the snapshot taken below.
        void Collect(byte[] pcm) { lock (captured) captured.AddRange(pcm); }
        // Subscribing before StartAsync ensures the first captured buffers are collected too.
        device.PcmCaptured += Collect;
        try
        {
            await device.StartAsync(ct);
            var tone = TestTone.Sine(600, 8000, 440);
            device.PlayPcm(tone);
            // The snapshot is taken after a fixed 900 ms wait; buffers that arrive later are not
            // used.
            await Task.Delay(900, ct);

            byte[] caught;
            // The snapshot is copied under the lock so that appends arriving meanwhile cannot
            // change it.
            lock (captured) caught = captured.ToArray();

            // The RMS of the played tone is the reference and the RMS of the recording is the
            // residual. Evaluate turns the pair into a verdict and a suppression figure in dB.
            var token = AecReport.Rms(tone);
            var residual = AecReport.Rms(caught);
            var report = AecReport.Evaluate(token, residual);

            var detail = string.Join("\n",
                $"测试音电平（直通）: {token:0}",
                $"录到的残留电平    : {residual:0}",
                $"抑制量            : {report.SuppressionDb:0.0} dB",
                $"AEC 是否已启用    : {device.IsAecActive}",
                $"录到字节          : {caught.Length}",
                $"设备错误          : {device.LastError ?? "无"}");

            // Capable gives Ok, Partial gives Unknown, Unsafe gives Warn. Any other verdict means
            // nothing was measured and gives Unknown.
            return report.Verdict switch
            {
                AecVerdict.Capable => new DiagnosticResult("AEC 自检", DiagnosticStatus.Ok,
                    $"抑制 {report.SuppressionDb:0.0} dB，可以上全双工", detail),
                AecVerdict.Partial => new DiagnosticResult("AEC 自检", DiagnosticStatus.Unknown,
                    $"抑制 {report.SuppressionDb:0.0} dB，安静环境勉强可用", detail),
                AecVerdict.Unsafe => new DiagnosticResult("AEC 自检", DiagnosticStatus.Warn,
                    $"抑制只有 {report.SuppressionDb:0.0} dB —— 小Ni 会一直打断自己，应退回半双工", detail),
                _ => new DiagnosticResult("AEC 自检", DiagnosticStatus.Unknown,
                    "没测出来（扬声器没出声或麦克风没收到）", detail),
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, unlike other exceptions, which become a Warn result; the
            // finally block still runs first.
            throw;
        }
        catch (Exception ex)
        {
            return new DiagnosticResult("AEC 自检", DiagnosticStatus.Warn,
                ex.GetType().Name + ": " + ex.Message, device.LastError);
        }
        finally
        {
            // The device is stopped and unsubscribed before the arbiter is released, so no other
            // owner gets the microphone while this test still holds it.
            await device.StopAsync();
            device.PcmCaptured -= Collect;
            services.Arbiter.Release(AudioOwner.VoiceDialog);
        }
    }

    /// <summary>异常类型与消息（后端异常带上 HTTP 状态码与错误码），有调用栈时附在后面。</summary>
    private static string Describe(Exception e)
    {
        // Backend exceptions also show the HTTP status and error code, with 无 when there is no
        // code.
        var head = e is BackendException be
            ? $"{e.GetType().Name}(HTTP {be.StatusCode}, code={be.Error?.Code ?? "（无）"}): {e.Message}"
            : e.GetType().Name + ": " + e.Message;
        // The stack trace is added only when present; an exception that was constructed but never
        // thrown has none.
        return e.StackTrace is { } stack ? head + "\n" + stack : head;
    }

    /// <summary>
    /// Strings at or under max are returned as they are. Otherwise the first max characters are
    /// kept and a suffix is added: a 250-character string with max 200 gives 200 characters plus
    /// "…（共 250 字符，已截断）". The result can therefore be longer than max.
    /// </summary>
    private static string Clip(string s, int max) =>
        s.Length <= max ? s : s[..max] + $"…（共 {s.Length} 字符，已截断）";

    /// <summary>
    /// 删掉诊断留下的探针文件。只吞文件系统自身的异常，别的异常照常往上抛。
    /// </summary>
    private static void TryDelete(string path)
    {
        // Only IOException and UnauthorizedAccessException are swallowed; any other exception
        // still reaches the caller.
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { /* 别盖掉真正的失败原因 */ }
        catch (UnauthorizedAccessException) { }
    }
}
