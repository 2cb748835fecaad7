/*
 * Drives one in-app update attempt from start to launching the installer, and reports every step
 * as an UpdateFlowState through SetState. RunAsync uses the inFlight flag under gate to refuse
 * overlapping attempts. It then hands off to RunCoreAsync, which works in order: configuration
 * check, manifest fetch and parse, signature check, version comparison, reuse or download of the
 * installer into a .part file, file verification, move into place, the optional beforeLaunch
 * callback, and launch. All disk, network and process work goes through IUpdateHost. Cancellation
 * unwinds to Idle, and other failures end in a Failed state carrying a user-facing message.
 */
using Zendalin.Core.Install;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Update;

/// <summary>启动阶段应用更新的整条链路:取清单 → 验签 → 下载 → 校验 → 启动安装包。
/// 只负责这条链路的推进;界面呈现走 <see cref="UpdateFlowState"/> 与上层 Launcher,host 为 null 时构造即报错。</summary>
public sealed class UpdateFlow
{
    /// <summary>
    /// File, network and process operations all go through this host, so the flow never touches the
    /// disk directly.
    /// </summary>
    private readonly IUpdateHost host;
    private readonly string publicKey;
    private readonly string currentVersionRaw;
    private readonly string currentBuild;
    private readonly string localAppData;
    private readonly string targetExe;
    /// <summary>
    /// Used only to build the installer's arguments in LaunchArguments.ForApplyUpdate, together
    /// with targetExe.
    /// </summary>
    private readonly int targetProcessId;

    /// <summary>进度提示,用科普味的用语,不放 "ERROR" 这类黑话。</summary>
    public static string PreparingMessage => L.T("正在获取更新…");
    public static string DownloadingMessage => L.T("正在下载更新…");
    public static string VerifyingMessage => L.T("正在校验安装包…");
    public static string LaunchingMessage => L.T("即将重启以完成更新");
    public static string NotConfiguredMessage
        => L.T("这个版本不支持应用内更新，请到官网下载最新版。");
    public static string ManifestUnavailableMessage
        => L.T("取不到更新信息，请稍后再试，或到官网下载最新版。");
    public static string BadSignatureMessage
        => L.T("更新包的签名不对，已中止。请到官网下载最新版。");
    public static string NotYetPublishedMessage
        => L.T("新版本的安装包还在路上，请稍后再试，或到官网下载。");
    public static string DownloadFailedMessage
        => L.T("下载失败，请检查网络后重试，或到官网下载最新版。");
    public static string CorruptDownloadMessage
        => L.T("下载的安装包校验没通过，已删除。请重试，或到官网下载最新版。");
    public static string LaunchFailedMessage
        => L.T("新版本启动不了（可能被安全软件拦下了）。请到官网下载最新版。");

    /// <summary>
    /// Guards both state and inFlight. StateChanged is raised outside this lock, so handlers never
    /// run while holding it.
    /// </summary>
    private readonly object gate = new();
    private UpdateFlowState state = UpdateFlowState.Idle;

    /// <param name="publicKey">清单签名的校验公钥(base64 SubjectPublicKeyInfo)。</param>
    /// <param name="currentVersionRaw">本机当前版本号原文,只用来和清单比较,不参与下载路径。</param>
    /// <param name="currentBuild">本机构建标识;版本号相同但内容不同的覆盖更新靠它识别。</param>
    /// <param name="localAppData">本机 LocalAppData 根目录,更新下载目录从这里定。</param>
    /// <param name="targetExe">当前应用的 exe 完整路径,交给安装包用于原地覆盖。</param>
    public UpdateFlow(IUpdateHost host, string publicKey, string currentVersionRaw, string currentBuild,
        string localAppData, string targetExe, int processId)
    {
        ArgumentNullException.ThrowIfNull(host);
        this.host = host;
        this.publicKey = publicKey;
        this.currentVersionRaw = currentVersionRaw;
        this.currentBuild = currentBuild;
        this.localAppData = localAppData;
        this.targetExe = targetExe;
        targetProcessId = processId;
    }

    public UpdateFlowState State { get { lock (gate) return state; } }

    /// <summary>进度状态变化时触发(跑在调用方的线程上,调用方自己排到 UI 线程去用)。</summary>
    public event Action<UpdateFlowState>? StateChanged;

    /// <summary>没有配置校验公钥时取 false。</summary>
    public bool IsConfigured => UpdateSignature.IsConfigured(publicKey);

    /// <summary>整个更新流程的单次尝试标记 —— 第二次调用在第一次跑完(无论成败)前立刻返回 false,不会触发任何下载或写盘。</summary>
    private bool inFlight;

    /// <summary>取并走完整条更新链路。只有"已经启动了更新后的安装包"才返回 true(调用方应该直接退出,让它接管);
    /// 任何失败都留下可展示的 <see cref="State"/>,最终停在旧版本;取消不算错误,
    /// 静默退回 <see cref="UpdateFlowState.Idle"/>。
    /// <paramref name="beforeLaunch"/> 在启动安装包之前最后执行;它取消 <paramref name="ct"/> 后 <see cref="RunAsync"/> 退回 <see cref="UpdateFlowState.Idle"/>、
    /// 返回 false,不再启动安装包。
    /// 同一时刻最多一次真正的更新尝试:第二次进来的调用立刻返回 false,第一次跑完(无论成败)后标记清除。</summary>
    public Task<bool> RunAsync(CancellationToken ct = default, Func<CancellationToken, Task>? beforeLaunch = null,
        bool relaunchInBackground = false)
    {
        lock (gate)
        {
            if (inFlight) return Task.FromResult(false);
            inFlight = true;
        }
        // The flag is set synchronously before any await, so two callers racing into RunAsync
        // cannot both pass the check.
        return RunInnerAsync();

        async Task<bool> RunInnerAsync()
        {
            try
            {
                return await RunCoreAsync(ct, beforeLaunch, relaunchInBackground).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // 用户取消:没有失败文案,静默收回到 Idle。
                SetState(UpdateFlowState.Idle);
                return false;
            }
            catch (Exception)
            {
                // Any other exception from the core path, including ones thrown by beforeLaunch or
                // host.Move, is shown with the generic download-failure text.
                SetState(Failed(DownloadFailedMessage));
                return false;
            }
            finally
            {
                // The flag is cleared on every exit path, so a later call can try again after
                // success, failure or cancellation.
                lock (gate) inFlight = false;
            }
        }
    }

    /// <param name="relaunchInBackground">原样交给安装包的启动参数(<see cref="LaunchArguments.ForApplyUpdate"/>)。</param>
    private async Task<bool> RunCoreAsync(CancellationToken ct, Func<CancellationToken, Task>? beforeLaunch, bool relaunchInBackground)
    {
        // Without a public key no manifest could pass Verify, so the flow stops before making any
        // network call.
        if (!IsConfigured)
        {
            SetState(Failed(NotConfiguredMessage));
            return false;
        }
        SetState(new UpdateFlowState(UpdateStage.Preparing, 0, PreparingMessage));

        UpdateManifest? manifest;
        try
        {
            // Fetch errors and parse exceptions both end up as a null manifest. Cancellation is
            // rethrown so that RunAsync can return to Idle.
            manifest = UpdateManifest.Parse(await host.FetchManifestAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            manifest = null;
        }

        // 取不到或解析不了清单,都归到同一条失败文案。
        if (manifest is null)
        {
            SetState(Failed(ManifestUnavailableMessage));
            return false;
        }
        if (!UpdateSignature.Verify(manifest, publicKey))
        {
            SetState(Failed(BadSignatureMessage));
            return false;
        }

        // A verified manifest that is not newer than the running version and build is reported
        // with the not-yet-published text.
        if (!manifest.IsNewerThan(currentVersionRaw, currentBuild))
        {
            SetState(Failed(NotYetPublishedMessage));
            return false;
        }

        // A null path from InstallLocation is handled the same way as an unusable manifest.
        string? destination = InstallLocation.UpdateDownloadPath(localAppData, manifest.Version, manifest.Build);
        if (destination is null)
        {
            SetState(Failed(ManifestUnavailableMessage));
            return false;
        }
        // An existing file at the final path is reused only if it passes the same check as a fresh
        // download. A missing or failing file leads to a new download.
        if (await VerifyFileAsync(destination, manifest, ct).ConfigureAwait(false))
        {
            // 上次已经下好且校验通过的文件直接复用,不重复下载。
        }
        else
        {
            // Downloading to a side file means destination only ever receives a file that has
            // passed verification.
            string partPath = destination + ".part";
            SetState(new UpdateFlowState(UpdateStage.Downloading, 0, DownloadingMessage));

            int lastPercent = -1;
            var progress = new SyncProgress(received =>
            {
                // Progress is converted to a whole percent and repeats are dropped. With Size
                // 10,000,000, reports of 2,500,000 and 2,540,000 both give 25, so only the first
                // one changes State. Clamp caps over-reports at 100.
                int percent = (int)Math.Clamp(received * 100 / manifest.Size, 0L, 100L);
                if (percent == lastPercent) return;
                lastPercent = percent;
                SetState(new UpdateFlowState(UpdateStage.Downloading, percent, DownloadingMessage));
            });

            try
            {
                await host.DownloadAsync(manifest.Url, partPath, progress, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryDelete(partPath);
                throw;
            }
            catch (Exception)
            {
                TryDelete(partPath);
                SetState(Failed(DownloadFailedMessage));
                return false;
            }

            // The .part file is verified before the move, so a corrupt download never takes the
            // place of destination.
            SetState(new UpdateFlowState(UpdateStage.Verifying, 100, VerifyingMessage));
            bool verified = await VerifyFileAsync(partPath, manifest, ct).ConfigureAwait(false);
            if (!verified)
            {
                TryDelete(partPath);
                SetState(Failed(CorruptDownloadMessage));
                return false;
            }

            // 先删掉可能存在的旧文件,再把下载好的 .part 挪到最终位置。
            TryDelete(destination);
            // Exceptions from Move are not caught here; they end in RunAsync's generic failure
            // state.
            host.Move(partPath, destination);
        }

        // 启动安装包前的最后一步;回调可以取消 ct 来中止这次更新。
        if (beforeLaunch != null)
        {
            // Runs once the installer is ready on disk. If it cancels ct, the check below throws
            // and the flow settles in Idle without launching.
            await beforeLaunch(ct).ConfigureAwait(false);
        }

        ct.ThrowIfCancellationRequested();
        bool launched;
        try
        {
            launched = host.Launch(destination, LaunchArguments.ForApplyUpdate(targetExe, targetProcessId, relaunchInBackground));
        }
        catch (Exception)
        {
            // 启动时抛出的异常和返回 false 一样按启动失败处理。
            launched = false;
        }
        if (!launched)
        {
            SetState(Failed(LaunchFailedMessage));
            return false;
        }
        // This is the only path that returns true; State then stays at Launching with progress
        // 100.
        SetState(new UpdateFlowState(UpdateStage.Launching, 100, LaunchingMessage));
        return true;
    }

    /// <summary>
    /// A missing file or any read or verify error gives false, so unreadable files are treated like
    /// corrupt ones. Only cancellation escapes.
    /// </summary>
    private async Task<bool> VerifyFileAsync(string path, UpdateManifest manifest, CancellationToken ct)
    {
        try
        {
            if (!host.Exists(path)) return false;
            using Stream stream = host.OpenRead(path);
            return await UpdateFileVerifier.VerifyAsync(stream, manifest, ct).ConfigureAwait(false) == UpdateFileVerdict.Ok;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            // Checking Exists first makes deleting an absent path a no-op.
            if (host.Exists(path)) host.Delete(path);
        }
        catch (Exception)
        {
            // 清理失败不影响结果。
        }
    }

    /// <summary>
    /// State is written under gate, then StateChanged fires on the calling thread. After
    /// ConfigureAwait(false) that may be a thread-pool thread.
    /// </summary>
    private void SetState(UpdateFlowState value)
    {
        lock (gate) state = value;
        StateChanged?.Invoke(value);
    }

    /// <summary>
    /// Every failure carries progress 0 and the trailing true argument of UpdateFlowState.
    /// </summary>
    private static UpdateFlowState Failed(string message) => new(UpdateStage.Failed, 0, message, true);

    /// <summary>在报告进度的线程上直接回调,不经过同步上下文。</summary>
    private sealed class SyncProgress : IProgress<long>
    {
        private readonly Action<long> report;

        public SyncProgress(Action<long> report)
        {
            this.report = report;
        }

        public void Report(long value) => report(value);
    }
}
