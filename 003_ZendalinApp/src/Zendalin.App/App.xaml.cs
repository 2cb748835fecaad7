/*
 * Runs the desktop app's process lifetime: startup routing for update, uninstall and install
 * launches, a single-instance guard, the tray icon and menus, the sign-in or main window, and the
 * overlay windows that follow dictation and ask sessions. OnStartup fixes the order: crash
 * logging, theme, launch-kind routing, instance lock, then the tray, windows, background services,
 * session hooks, hourly update checks and clipboard. Session and hotkey events may arrive off the
 * UI thread, so handlers marshal to the Dispatcher before touching windows. Fields such as
 * _isUpdateDownloading, _isAnnouncementSurfaceActive, _isUpgradeDialogOpen and _soulsGeneration
 * are shared by several flows to stop overlapping dialogs and to drop stale async results. OnExit
 * undoes the startup work in reverse.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Zendalin.App.Pages;
using Zendalin.App.Theme;
using Zendalin.Core.Announcements;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.Dictate;
using Zendalin.Core.Ask;
using Zendalin.Core.Install;
using Zendalin.Core.Input;
using Zendalin.Core.I18n;
using Zendalin.Core.Overlay;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.Preferences;
using Zendalin.Core.Settings;
using Zendalin.Core.Update;
using Zendalin.Core.UserData;
using Zendalin.Core.Voice;
using Zendalin.Platform;
using WinForms = System.Windows.Forms;

namespace Zendalin.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set before Shutdown by ExitApplication and again in OnExit, so other code can tell a real
    /// exit from a window closing.
    /// </summary>
    internal static bool IsShuttingDown { get; private set; }
    /// <summary>
    /// Named kernel objects in the Local namespace, so the lock and the activate signal are scoped
    /// to the current user session.
    /// </summary>
    private const string InstanceLockName = "Local\\Zendalin.App.SingleInstance";
    private const string ActivateSignalName = "Local\\Zendalin.App.Activate";

    /// <summary>
    /// Static, so startup marks can be recorded before any instance state exists; WriteStartupLog
    /// reads its summary.
    /// </summary>
    internal static readonly StartupTrace startupTrace = new StartupTrace(null);
    /// <summary>
    /// Computed once during static initialization: milliseconds from process start to this point,
    /// or -1 if the process start time can't be read.
    /// </summary>
    internal static readonly long processStartMs = MeasureProcessStartMs();
    /// <summary>
    /// Every crash hook writes here under LocalApplicationData\Zendalin\crash.log, tagged with the
    /// display version.
    /// </summary>
    private static readonly CrashLog crashLog = new CrashLog(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin", "crash.log"),
        VersionInfo.Display);

    /// <summary>
    /// Held only when this process created the mutex; OnExit releases and disposes it.
    /// </summary>
    private System.Threading.Mutex? _instanceLock;
    private System.Threading.EventWaitHandle? _activateSignal;
    /// <summary>
    /// Registered wait that repeats, so each Set from a second launch brings the main window
    /// forward.
    /// </summary>
    private System.Threading.RegisteredWaitHandle? _activateWait;
    private System.Threading.EventWaitHandle? _quitSignal;
    /// <summary>
    /// Registered with executeOnlyOnce, so the quit event is acted on once.
    /// </summary>
    private System.Threading.RegisteredWaitHandle? _quitWait;
    /// <summary>
    /// True for a background launch; consumed by the first ShowMenusOrWelcome or
    /// ShowMenusAndDismissWelcome call so only the first window is suppressed.
    /// </summary>
    private bool _startHidden;
    internal bool BackgroundLaunch { get; private set; }
    /// <summary>
    /// True only after the instance lock was taken; OnExit uses it to decide whether session hooks
    /// and background context need tearing down.
    /// </summary>
    private bool _ownsInstance;
    /// <summary>
    /// Exists only on the full startup path, so OnExit also uses its presence to know the clipboard
    /// service was started.
    /// </summary>
    private DispatcherTimer? _updateCheckTimer;

    private WinForms.NotifyIcon? _trayIcon;
    // Sign-in window while logged out; the menus window after. Kept
    // as distinct refs so the flip can close one and open the other.
    private MainWindow? _mainWindow;
    /// <summary>
    /// Cleared before it is closed on login, so OnWelcomeClosed can tell a user close, which quits,
    /// from a handoff to the main window.
    /// </summary>
    private WelcomeWindow? _welcomeWindow;
    private HudWindow? _hudWindow;
    /// <summary>
    /// Set by DeferHudShow; stays true until ShowHudIfNeeded runs with a HUD window present, and
    /// AttachSessions re-queues the show if it was requested earlier.
    /// </summary>
    private bool _isHudShowPending;
    private VariantsWindow? _variantsWindow;
    private CopiedResultWindow? _copiedResultWindow;
    private VoiceDialogWindow? _voiceDialogWindow;
    /// <summary>
    /// Guards against stacking error boxes while one is already shown.
    /// </summary>
    private bool _dismissingUnhandledException;
    private UpdateDialog? _updateDialog;
    /// <summary>
    /// The update waiting to be offered in the HUD; cleared whenever the offer timer stops.
    /// </summary>
    private UpdateAvailability? _pendingUpdateOffer;
    private DispatcherTimer? _updateOfferTimer;
    /// <summary>
    /// Stays true after a successful download so no new offer or dialog starts while the app is
    /// quitting to install.
    /// </summary>
    private bool _isUpdateDownloading;
    private bool _wasDeactivated;
    /// <summary>
    /// Set on the first main-window activation only; later announcement checks wait until this
    /// moment has passed.
    /// </summary>
    private DateTimeOffset? _cardReminderDeferUntil;
    /// <summary>
    /// Re-entrancy guard: one announcement check at a time, since each activation starts one.
    /// </summary>
    private bool _isAnnouncementRemoteRefreshRunning;
    /// <summary>
    /// True while an announcement dialog is modal; also blocks restart notices and marks the app
    /// busy for popups.
    /// </summary>
    private bool _isAnnouncementSurfaceActive;
    private bool _isUpgradeDialogOpen;
    // 口述与问答各用一条起始沿，各自独立探测。
    private readonly SessionStartEdge dictateMeterEdge = new();
    private readonly SessionStartEdge askMeterEdge = new();
    /// <summary>
    /// Tray-menu soul data; reset to empty on sign-out and replaced by LoadSoulsMenuAsync.
    /// </summary>
    private SoulsPageState _soulsState = new SoulsPageState([], [], null, false, null, false);
    /// <summary>
    /// True while a soul switch awaits the backend; disables soul menu items and blocks reloads.
    /// </summary>
    private bool _isSoulOperationActive;
    /// <summary>
    /// Incremented by every load, switch and sign-out; an async soul operation applies its result
    /// only if the counter still matches the value it took.
    /// </summary>
    private long _soulsGeneration;

    /// <summary>
    /// Queues the HUD orb at ContextIdle priority so it appears after pending layout and input
    /// work; the flag lets AttachSessions replay the request if the HUD isn't built yet.
    /// </summary>
    internal void DeferHudShow()
    {
        _isHudShowPending = true;
        Dispatcher.InvokeAsync(ShowHudIfNeeded, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Uses local time on both sides, matching Process.StartTime, which is reported in local time.
    /// </summary>
    private static long MeasureProcessStartMs()
    {
        try
        {
            using Process process = Process.GetCurrentProcess();
            TimeSpan elapsed = DateTime.Now - process.StartTime;
            return (long)elapsed.TotalMilliseconds;
        }
        catch
        {
            // -1 marks that the process start time was unavailable, such as when access to process
            // information is denied.
            return -1L;
        }
    }

    /// <summary>
    /// Each early branch ends in Shutdown and returns before any instance state, tray or window is
    /// created.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Hooked first so failures in theme setup or launch routing are still logged.
        InstallCrashHandlers();
        base.OnStartup(e);
        // Theme resources must be in place before any window below, including the install and
        // welcome windows, is created.
        ThemeBootstrap.Install();
        ApplySavedAppearance();

        // Update and uninstall launches are handled before the instance check, so they run even
        // while another copy holds the lock.
        LaunchArguments launch = LaunchArguments.Parse(e.Args);
        if (launch.Kind == LaunchKind.ApplyUpdate)
        {
            ApplyUpdateAndRelaunch(launch);
            Shutdown();
            return;
        }
        if (launch.Kind == LaunchKind.Uninstall)
        {
            RunUninstall();
            Shutdown();
            return;
        }
        // The install decision can show a modal InstallWindow, and it runs before the
        // single-instance check.
        if (!ShouldContinueLaunch(launch))
        {
            Shutdown();
            return;
        }
        // A second copy just wakes the running one through the activate event and exits.
        if (!TryAcquireSingleInstance())
        {
            SignalRunningInstance();
            Shutdown();
            return;
        }

        // A background launch keeps the first window hidden; the tray icon is still created.
        BackgroundLaunch = launch.Kind == LaunchKind.Background;
        _startHidden = BackgroundLaunch;
        _ownsInstance = true;
        // Attached only once this process owns the instance, so the short-lived update, uninstall
        // and second-copy paths don't get the error box.
        DispatcherUnhandledException += OnUnhandledException;
        startupTrace.Mark("单实例");
        CreateTrayIcon();
        startupTrace.Mark("托盘");
        // Deactivation marks the next main-window activation as a new foreground session for
        // announcements.
        Deactivated += OnAppDeactivated;
        ShowMenusOrWelcome();
        startupTrace.Mark("建服务 + 开窗");

        AppServices.Shared.RestartQuotaLoop();
        // Sync asks this callback before applying a settings change that would shrink data; see
        // ConfirmSettingShrinkAsync.
        AppServices.Shared.SettingShrinkConfirmer = ConfirmSettingShrinkAsync;
        AppServices.Shared.UserDataSync.Request(UserDataSyncTrigger.Startup);
        AppServices.Shared.RemoteConfig.RefreshAsync(true);
        AppServices.Shared.CardFonts.SyncIfDueAsync(default);
        // Windows exist by now, so the HUD and session handlers can refer to the main window.
        AttachSessions();
        startupTrace.Mark("装钩子");
        WriteStartupLog();

        // Not awaited; the method catches its own errors, and the hourly timer repeats it while
        // UpdateCheckSchedule decides whether a fetch is due.
        CheckForUpdatesAutomaticallyAsync();
        _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _updateCheckTimer.Tick += OnUpdateCheckTimerTick;
        _updateCheckTimer.Start();

        AppServices.Shared.Clipboard.Start();
        // Registration refresh and cleanup run on the thread pool so they don't delay the first
        // window.
        Task.Run(RunInstallMaintenance);
    }

    /// <summary>
    /// Covers the four exception routes: runtime-wide, unobserved tasks, WinForms (used by the tray
    /// menu) and the dispatcher filter, which sees the exception before handlers run.
    /// </summary>
    private void InstallCrashHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += LogUnhandledException;
        TaskScheduler.UnobservedTaskException += LogUnobservedTask;
        WinForms.Application.ThreadException += LogWinFormsException;
        Dispatcher.UnhandledExceptionFilter += LogDispatcherFilterException;
    }

    /// <summary>
    /// Any failure is swallowed; maintenance is repeated on each full launch.
    /// </summary>
    private static void RunInstallMaintenance()
    {
        try
        {
            SelfInstaller installer = AppServices.Shared.Installer;
            installer.RefreshRegistration(VersionInfo.Semantic, VersionInfo.Build);
            installer.MigrateStartupCommand();
            SelfInstaller.CleanUpAfterUpdate();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// ExceptionObject can be a non-Exception object; those are skipped because CrashLog.Write
    /// takes an Exception.
    /// </summary>
    private static void LogUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            crashLog.Write("runtime", exception, e.IsTerminating);
        }
    }

    private static void LogUnobservedTask(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        crashLog.Write("task", e.Exception, false);
        // Marking the exception observed keeps it from escalating once it has been logged.
        e.SetObserved();
    }

    private static void LogWinFormsException(object sender, ThreadExceptionEventArgs e)
    {
        crashLog.Write("winforms", e.Exception, false);
    }

    private static void LogDispatcherFilterException(object sender, DispatcherUnhandledExceptionFilterEventArgs e)
    {
        crashLog.Write("dispatcher-filter", e.Exception, false);
    }

    /// <summary>
    /// Returns true when this process should go on starting. Any exception while deciding falls
    /// back to running normally, so a broken install check never blocks the app.
    /// </summary>
    private static bool ShouldContinueLaunch(LaunchArguments launch)
    {
        try
        {
            AppServices services = AppServices.Shared;
            InstallAction action = InstallDecision.For(new InstallContext(
                launch.Kind,
                Environment.ProcessPath,
                SelfInstaller.LocalAppData,
                services.IsInstallDeclined(),
                SelfInstaller.InstalledVersion(),
                VersionInfo.Semantic,
                VersionInfo.Build));
            switch (action)
            {
                case InstallAction.RunNormally:
                    return true;
                case InstallAction.LaunchInstalledCopy:
                    // Continues only if starting the installed copy failed; otherwise this copy
                    // quits and the installed one runs.
                    return !services.Installer.Launch(SelfInstaller.InstalledExe, Array.Empty<string>());
                default:
                    // Every other action is settled by the user in a modal InstallWindow; the app
                    // goes on only when they choose to run portable.
                    InstallWindow window = new InstallWindow(action);
                    window.ShowDialog();
                    return window.Result == InstallWindowResult.RunPortable;
            }
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Installs the update into TargetExe, waiting on ParentPid, then starts the new build; only
    /// when both steps succeed does it end without a message.
    /// </summary>
    private static void ApplyUpdateAndRelaunch(LaunchArguments launch)
    {
        // Language is applied first because this path skips normal startup and the messages below
        // are localized.
        ApplySavedLanguage();
        SelfInstaller installer = new SelfInstaller();
        string target = launch.TargetExe;
        bool applied = installer.ApplyUpdate(target, launch.ParentPid);
        // The relaunch is tried only if the target file exists after applying; the &&
        // short-circuits otherwise.
        bool relaunched = File.Exists(target) && installer.Launch(target, launch.RelaunchArguments());
        if (applied && relaunched)
        {
            return;
        }

        // Applied but not relaunched gives an information message; not applied gives a warning
        // that includes LastError, or a generic reason when it is null.
        MessageBox.Show(
            applied
                ? L.T("更新已经装好，但新版本没能自动启动。请从开始菜单重新打开 Zendalin。")
                : L.T("更新没能装上：{0}\n\n已为你打开原来的版本。你也可以到官网下载最新版手动安装。", installer.LastError ?? L.T("未知原因")),
            L.T("Zendalin 更新"),
            MessageBoxButton.OK,
            applied ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Reads the preferences file directly through a new store, since this runs before services are
    /// used; any read or parse failure leaves the System mode.
    /// </summary>
    private static void ApplySavedAppearance()
    {
        AppearanceMode mode = AppearanceMode.System;
        try
        {
            mode = AppearanceModes.Parse(new JsonFilePreferenceStore(null).Load().String("zendalin.windows.appearance", null));
        }
        catch (Exception) { }
        ThemeManager.Apply(mode);
    }

    /// <summary>
    /// Used only by the update and uninstall paths, which run before normal services start.
    /// </summary>
    private static void ApplySavedLanguage()
    {
        try
        {
            L.Apply(
                AppLanguages.FromTag(new JsonFilePreferenceStore(null).Load().String("zendalin.windows.uiLanguage", null)),
                L.SystemTags());
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The first question cancels unless Yes; the second defaults to No, so local data is deleted
    /// only when the user explicitly picks Yes.
    /// </summary>
    private static void RunUninstall()
    {
        ApplySavedLanguage();
        if (MessageBox.Show(
                L.T("确定要卸载 Zendalin 吗？"),
                L.T("卸载 Zendalin"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        bool deleteData = MessageBox.Show(
            L.T("要同时删除这台电脑上的 Zendalin 数据吗？\n（登录状态、历史记录与录音、设置。云端的账号数据不受影响。）"),
            L.T("卸载 Zendalin"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;
        SelfInstaller installer = new SelfInstaller();
        installer.Uninstall(deleteData);
        MessageBox.Show(
            L.T("Zendalin 已卸载。"),
            L.T("卸载 Zendalin"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        // Scheduled after the final message is dismissed, while the running executable still
        // exists.
        installer.ScheduleSelfDelete();
    }

    internal void QuitForUpdate()
    {
        ExitApplication();
    }

    /// <summary>
    /// Shows the banner in the main window when one exists, then opens or focuses the dialog.
    /// </summary>
    internal void ShowUpdateAvailable(string version, IReadOnlyList<string> notes)
    {
        _mainWindow?.ShowUpdateBanner(version);
        ShowUpdateDialog(version, notes);
    }

    /// <summary>
    /// Only one update dialog exists at a time; during a capsule download a HUD message is shown
    /// instead of a dialog.
    /// </summary>
    internal void ShowUpdateDialog(string version, IReadOnlyList<string> notes)
    {
        if (_isUpdateDownloading)
        {
            _hudWindow?.BeginProgressMessage(UpdateCapsuleNotice.DownloadingMessage, null, TimeSpan.FromSeconds(8), null);
            return;
        }
        if (_updateDialog is { } open)
        {
            open.Activate();
            return;
        }

        UpdateDialog dialog = new UpdateDialog(_mainWindow, version, notes);
        _updateDialog = dialog;
        // Clears the field only if it still points at this dialog, so a newer dialog is never
        // forgotten.
        dialog.Closed += (_, _) =>
        {
            if (_updateDialog == dialog)
            {
                _updateDialog = null;
            }
        };
        dialog.Show();
    }

    /// <summary>
    /// The HUD must exist and be free, and both sessions idle; the HUD's own flag is the only
    /// difference from IsIdleForUpdateOffer.
    /// </summary>
    private bool IsFreeForUpdateNotice()
    {
        HudWindow? hud = _hudWindow;
        return hud is not null && hud.IsFreeForUpdateNotice && AreSessionsIdle();
    }

    private bool IsIdleForUpdateOffer()
    {
        HudWindow? hud = _hudWindow;
        return hud is not null && hud.IsIdleForUpdateOffer && AreSessionsIdle();
    }

    /// <summary>
    /// A restart notice also waits for no modal loop, voice dialog, announcement, upgrade dialog or
    /// owned child of the main window.
    /// </summary>
    private bool CanShowRestartNotice()
    {
        return IsFreeForUpdateNotice()
            && !System.Windows.Interop.ComponentDispatcher.IsThreadModal
            && _voiceDialogWindow is null
            && !_isAnnouncementSurfaceActive
            && !_isUpgradeDialogOpen
            && (_mainWindow is null || _mainWindow.OwnedWindows.Count == 0);
    }

    /// <summary>
    /// Reads the session states directly; called from the UI thread.
    /// </summary>
    private static bool AreSessionsIdle()
    {
        AppServices services = AppServices.Shared;
        return services.Dictation.State.Stage == DictateStage.Idle && services.Ask.State.Stage == AskStage.Idle;
    }

    /// <summary>
    /// Offers a found update through the HUD, unless UpdateCapsuleNotice.ShouldOffer rejects it
    /// based on the stamp saved from an earlier offer.
    /// </summary>
    private void OfferUpdateCapsule(UpdateAvailability update)
    {
        string? version = update.LatestVersion;
        if (version is null || _isUpdateDownloading)
        {
            return;
        }

        string? offered = AppServices.Shared.Preferences.Load().String("zendalin.windows.update.capsuleOffered", null);
        if (!UpdateCapsuleNotice.ShouldOffer(version, offered, DateTime.Now))
        {
            return;
        }

        _pendingUpdateOffer = update;
        // A 2-second timer keeps retrying until the HUD is idle; it is created once and reused
        // while an offer is pending.
        if (_updateOfferTimer is null)
        {
            _updateOfferTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _updateOfferTimer.Tick += OnUpdateOfferTimerTick;
            _updateOfferTimer.Start();
        }
        TryShowUpdateOffer();
    }

    /// <summary>
    /// On each call it either shows the offer, waits for the next tick, or stops the timer when the
    /// offer no longer applies.
    /// </summary>
    private void TryShowUpdateOffer()
    {
        UpdateAvailability? offer = _pendingUpdateOffer;
        string? version = offer?.LatestVersion;
        // No offer, a download in progress or an open dialog ends the retries outright.
        if (offer is null || version is null || _isUpdateDownloading || _updateDialog is not null)
        {
            StopUpdateOfferTimer();
            return;
        }
        if (!IsIdleForUpdateOffer())
        {
            return;
        }
        // The HUD may refuse to show the message; the timer then tries again on its next tick, and
        // no stamp is saved.
        if (!_hudWindow!.BeginProgressMessage(
                UpdateCapsuleNotice.OfferMessage(version),
                UpdateCapsuleNotice.OfferAction,
                TimeSpan.FromSeconds(10),
                () => DownloadUpdateAsync(offer)))
        {
            return;
        }

        // The stamp is written only after the offer actually appeared, so a refused attempt
        // doesn't count against ShouldOffer.
        AppServices.Shared.Preferences.Update(snapshot =>
            snapshot.With("zendalin.windows.update.capsuleOffered", UpdateCapsuleNotice.Stamp(version, DateTime.Now)));
        StopUpdateOfferTimer();
    }

    private void StopUpdateOfferTimer()
    {
        _updateOfferTimer?.Stop();
        _updateOfferTimer = null;
        _pendingUpdateOffer = null;
    }

    /// <summary>
    /// Started from the HUD offer action; ignored while another download runs or the dialog is
    /// open.
    /// </summary>
    private async Task DownloadUpdateAsync(UpdateAvailability update)
    {
        if (_isUpdateDownloading || _updateDialog is not null)
        {
            return;
        }

        _isUpdateDownloading = true;
        _hudWindow?.BeginProgressMessage(UpdateCapsuleNotice.DownloadingMessage, null, TimeSpan.FromSeconds(8), null);
        bool readyToQuit = false;
        try
        {
            // The update flow waits on WaitForQuietMomentAsync before reporting it is ready to
            // quit, and the awaited result resumes on the UI thread.
            readyToQuit = await AppServices.Shared.CreateUpdateFlow()
                .RunAsync(CancellationToken.None, WaitForQuietMomentAsync, true)
                .ConfigureAwait(true);
        }
        finally
        {
            // Kept true after success so nothing new starts during quit; cleared on failure or
            // exception. An exception still propagates to the caller after this.
            _isUpdateDownloading = readyToQuit;
        }

        if (readyToQuit)
        {
            QuitForUpdate();
            return;
        }

        // Removes the build stamp WaitForQuietMomentAsync may have saved, so the next launch
        // doesn't show an updated notice for a failed update.
        AppServices.Shared.Preferences.Update(snapshot => snapshot.Without("zendalin.windows.update.capsuleFromBuild"));
        // The failure message's action opens the main window and the full update dialog for the
        // same version.
        _hudWindow?.BeginProgressMessage(
            UpdateCapsuleNotice.FailedMessage,
            UpdateCapsuleNotice.FailedAction,
            TimeSpan.FromSeconds(6),
            () =>
            {
                ShowMainWindow();
                string? version = update.LatestVersion;
                if (version is not null)
                {
                    ShowUpdateDialog(version, update.Notes);
                }
            });
    }

    /// <summary>
    /// Loops on the thread pool; every UI check goes back through the Dispatcher. It returns only
    /// after the restarting notice was shown and, 1.5 seconds later, the app is still quiet; it
    /// retries every 2 seconds.
    /// </summary>
    private async Task WaitForQuietMomentAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            if (await Dispatcher.InvokeAsync<bool>(TryShowRestartingNotice))
            {
                await Task.Delay(TimeSpan.FromSeconds(1.5), cancellationToken).ConfigureAwait(false);
                if (await Dispatcher.InvokeAsync<bool>(CanShowRestartNotice))
                {
                    // The current build is stamped just before quitting so the next launch can
                    // compare builds and announce the update.
                    await Dispatcher.InvokeAsync<PreferenceSnapshot>(SaveCapsuleBuildStamp);
                    return;
                }
            }

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Falls back to VersionOnly when there is no build string; ShowUpdatedNoticeIfAny uses the
    /// same fallback.
    /// </summary>
    private static PreferenceSnapshot SaveCapsuleBuildStamp()
    {
        return AppServices.Shared.Preferences.Update(snapshot =>
            snapshot.With("zendalin.windows.update.capsuleFromBuild", VersionInfo.Build ?? VersionInfo.VersionOnly));
    }

    /// <summary>
    /// Runs once per full launch when the HUD is created.
    /// </summary>
    private void ShowUpdatedNoticeIfAny()
    {
        JsonFilePreferenceStore preferences = AppServices.Shared.Preferences;
        string? fromBuild = preferences.Load().String("zendalin.windows.update.capsuleFromBuild", null);
        if (string.IsNullOrEmpty(fromBuild))
        {
            return;
        }

        // Removed before comparing, so the notice shows at most once whatever the result.
        preferences.Update(snapshot => snapshot.Without("zendalin.windows.update.capsuleFromBuild"));
        string? updatedVersion = UpdateCapsuleNotice.UpdatedVersionOnLaunch(
            fromBuild,
            VersionInfo.Build ?? VersionInfo.VersionOnly,
            VersionInfo.VersionOnly);
        // Null means no new version to report, such as when the recorded build matches the running
        // one.
        if (updatedVersion is null)
        {
            return;
        }

        _hudWindow?.BeginProgressMessage(UpdateCapsuleNotice.UpdatedMessage(updatedVersion), null, TimeSpan.FromSeconds(4), null);
    }

    /// <summary>
    /// Each activation triggers sync, remote config refresh and an announcement check; a new
    /// foreground session is begun only after the app was deactivated.
    /// </summary>
    private void HandleMainWindowActivated(object? sender, EventArgs e)
    {
        if (_wasDeactivated)
        {
            _wasDeactivated = false;
            AppServices.Shared.Announcements.BeginForegroundSession();
        }
        // Only the first activation sets the time; the ??= keeps later activations from pushing it
        // further out.
        _cardReminderDeferUntil ??= DateTimeOffset.UtcNow + AnnouncementCenter.StartupDelay;
        MaybeShowAnnouncementPopupAsync();
        AppServices.Shared.UserDataSync.Request(UserDataSyncTrigger.Activated);
        AppServices.Shared.RemoteConfig.RefreshAsync(true);
    }

    /// <summary>
    /// Settles a sync prompt: no question means Defer, a question that needs no asking means Apply,
    /// and otherwise the user is asked on the UI thread.
    /// </summary>
    private async Task<ShrinkDecision> ConfirmSettingShrinkAsync(SettingShrinkPrompt prompt, CancellationToken cancellationToken)
    {
        ShrinkQuestion? question = SettingsSyncCopy.Question(prompt, AppServices.Shared.History.Load(), DateTimeOffset.UtcNow);
        if (question is null)
        {
            return ShrinkDecision.Defer;
        }
        if (!question.NeedsAsking)
        {
            return ShrinkDecision.Apply;
        }

        return await Dispatcher.InvokeAsync<ShrinkDecision>(() =>
        {
            MainWindow? main = _mainWindow;
            // Asks only while the main window is visible and active; otherwise the decision is
            // deferred, not declined.
            if (main is null || !main.IsVisible || !main.IsActive)
            {
                return ShrinkDecision.Defer;
            }
            if (MessageBox.Show(main, question.Message, question.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return ShrinkDecision.Decline;
            }
            return ShrinkDecision.Apply;
        }).Task;
    }

    /// <summary>
    /// Waits out the startup delay, refreshes stale announcements, then shows at most one popup if
    /// the main window is still visible and active. Called without awaiting; errors are swallowed.
    /// </summary>
    private async Task MaybeShowAnnouncementPopupAsync()
    {
        if (_isAnnouncementRemoteRefreshRunning)
        {
            return;
        }

        _isAnnouncementRemoteRefreshRunning = true;
        try
        {
            AppServices services = AppServices.Shared;
            AnnouncementCenter announcements = services.Announcements;
            if (!announcements.IsEnabled || _mainWindow is null)
            {
                return;
            }

            if (_cardReminderDeferUntil is { } deferUntil)
            {
                TimeSpan wait = deferUntil - DateTimeOffset.UtcNow;
                if (wait.Ticks > 0)
                {
                    // The await resumes on the UI thread, so window state checked below is
                    // current.
                    await Task.Delay(wait).ConfigureAwait(true);
                }
            }
            if (announcements.IsStale(DateTimeOffset.UtcNow))
            {
                await announcements.RefreshAsync(default).ConfigureAwait(true);
            }

            // Checked again after the awaits, since the user may have left or closed the window
            // meanwhile.
            MainWindow? main = _mainWindow;
            if (main is null || !main.IsVisible || !main.IsActive)
            {
                return;
            }

            bool onboarded = services.Preferences.Load().Bool("zendalin.windows.onboardingCompleted", false);
            // Before onboarding is done, the busy argument is always true regardless of actual
            // activity.
            Announcement? popup = announcements.TakePopup(VersionInfo.Semantic, onboarded, !onboarded || IsBusyForAnnouncement());
            if (popup is not null)
            {
                ShowAnnouncementDialog(popup, AnnouncementPlacement.App);
            }
        }
        catch (Exception) { }
        finally
        {
            _isAnnouncementRemoteRefreshRunning = false;
        }
    }

    /// <summary>
    /// True when any modal loop, dialog, child window or active session is present, or when there
    /// is no main window.
    /// </summary>
    private bool IsBusyForAnnouncement()
    {
        AppServices services = AppServices.Shared;
        return System.Windows.Interop.ComponentDispatcher.IsThreadModal
            || _isAnnouncementSurfaceActive
            || _isUpgradeDialogOpen
            || _updateDialog is not null
            || _voiceDialogWindow is not null
            || _mainWindow is null
            || _mainWindow.OwnedWindows.Count > 0
            || services.Dictation.State.Stage != DictateStage.Idle
            || services.Ask.State.Stage != AskStage.Idle;
    }

    /// <summary>
    /// Only one announcement dialog at a time; a second request while one is open is dropped.
    /// </summary>
    private void ShowAnnouncementDialog(Announcement announcement, AnnouncementPlacement placement)
    {
        if (_isAnnouncementSurfaceActive)
        {
            return;
        }

        _isAnnouncementSurfaceActive = true;
        AnnouncementLink? link = null;
        try
        {
            AnnouncementDialog dialog = new AnnouncementDialog(_mainWindow, announcement, placement);
            dialog.ShowDialog();
            link = dialog.ChosenLink;
        }
        catch (Exception) { }
        finally
        {
            _isAnnouncementSurfaceActive = false;
        }

        // The link is followed after the dialog closes and the guard is cleared, so a link that
        // opens another announcement can show it.
        if (link is not null)
        {
            FollowAnnouncementLink(link);
        }
    }

    /// <summary>
    /// Records an Open event as an inbox card, loads images if needed, then shows the dialog. async
    /// void, so all errors are caught here.
    /// </summary>
    internal async void RecordAndShowAnnouncement(Announcement announcement)
    {
        try
        {
            AnnouncementCenter announcements = AppServices.Shared.Announcements;
            announcements.Record(
                new AnnouncementCardState(announcement, AnnouncementPlacement.Inbox, 0).Event(AnnouncementEventType.Open, DateTimeOffset.UtcNow),
                announcement);
            if (!announcements.ImagesReady(announcement))
            {
                await announcements.EnsureImagesAsync(announcement, default).ConfigureAwait(true);
            }
            ShowAnnouncementDialog(announcement, AnnouncementPlacement.Inbox);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Like RecordAndShowAnnouncement but without recording an event and with the App placement.
    /// </summary>
    internal async void OpenAnnouncement(Announcement announcement)
    {
        try
        {
            AnnouncementCenter announcements = AppServices.Shared.Announcements;
            if (!announcements.ImagesReady(announcement))
            {
                await announcements.EnsureImagesAsync(announcement, default).ConfigureAwait(true);
            }
            ShowAnnouncementDialog(announcement, AnnouncementPlacement.App);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Opens through the shell so the default handler for the URL is used; failures are ignored.
    /// </summary>
    internal static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Each handled kind returns; an External link without a Url breaks out to the page handling
    /// below, as do other kinds, which does nothing when the link has no Page.
    /// </summary>
    private void FollowAnnouncementLink(AnnouncementLink link)
    {
        try
        {
            switch (link.Kind)
            {
                case AnnouncementLinkKind.External:
                    if (link.Url is { } url)
                    {
                        Process.Start(new ProcessStartInfo { FileName = url.AbsoluteUri, UseShellExecute = true });
                        return;
                    }
                    break;
                case AnnouncementLinkKind.Upgrade:
                    UpgradeReason reason = link.ProFeatureReason ? UpgradeReason.ProFeature : UpgradeReason.General;
                    MainWindow? owner = _mainWindow;
                    // The upgrade dialog is owned by the main window only when it is visible.
                    UpgradeDialog upgrade = UpgradeDialog.For(null, owner is { IsVisible: true } ? owner : null, reason);
                    upgrade.ShowDialog();
                    if (upgrade.Purchased)
                    {
                        // A purchase refreshes the quota so new entitlements show.
                        AppServices.Shared.RequestQuotaRefreshAsync();
                    }
                    return;
                case AnnouncementLinkKind.Announcement:
                    // An announcement link whose id isn't found falls back to the notifications
                    // page.
                    if (link.AnnouncementId is { } announcementId
                        && AppServices.Shared.Announcements.Find(announcementId) is { } target)
                    {
                        RecordAndShowAnnouncement(target);
                        return;
                    }
                    ShowMainWindow();
                    _mainWindow?.SelectPage(ShellItem.Notifications);
                    return;
            }

            if (link.Page is not { } page)
            {
                return;
            }

            ShowMainWindow();
            // A context mode takes precedence over the plain page.
            if (link.ContextMode is { } mode)
            {
                _mainWindow?.ShowContextMode(mode);
            }
            else
            {
                _mainWindow?.SelectPage(page);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Manual check from the tray: it ignores the schedule and always reports an outcome, either
    /// the update dialog, an up-to-date message or an error.
    /// </summary>
    private async Task CheckForUpdatesManuallyAsync()
    {
        try
        {
            AppServices services = AppServices.Shared;
            IReadOnlyList<ChangelogEntry> changelog = await services.Backend.GetChangelogAsync(default).ConfigureAwait(true);
            UpdateAvailability? update = UpdateCheck.Evaluate(changelog, VersionInfo.Display, VersionInfo.Build);
            if (update is not null && update.HasUpdate && update.LatestVersion is { } version)
            {
                services.PendingUpdate = update;
                _mainWindow?.ShowUpdateBanner(version);
                ShowUpdateDialog(version, update.Notes);
                return;
            }

            MessageBox.Show(
                SettingsPageState.CheckUpdateUpToDateText,
                TrayMenu.CheckForUpdatesTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                PageErrors.Describe(ex, L.T("检查失败：")),
                TrayMenu.CheckForUpdatesTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Appends one line with the time, process-to-code milliseconds and the trace summary, keeping
    /// only the newest 20; any IO error is ignored.
    /// </summary>
    private static void WriteStartupLog()
    {
        try
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "startup.log");
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  " + $"进程到代码 {processStartMs}ms  |  {startupTrace.Describe()}";
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            lines.Add(line);
            // With 20 lines already present, adding one gives 21, and the range keeps entries 2 to
            // 21.
            if (lines.Count > 20)
            {
                lines = lines[^20..];
            }
            File.WriteAllLines(path, lines);
        }
        catch { }
    }

    /// <summary>
    /// Run at startup and on every hourly tick; UpdateCheckSchedule decides from the last saved
    /// check time whether to fetch.
    /// </summary>
    private async Task CheckForUpdatesAutomaticallyAsync()
    {
        try
        {
            AppServices services = AppServices.Shared;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (!UpdateCheckSchedule.ShouldCheck(now, services.ReadLastUpdateCheck()))
            {
                return;
            }

            // The time is saved before fetching, so a failed fetch still counts as a check for
            // scheduling.
            services.SaveLastUpdateCheck(now);
            IReadOnlyList<ChangelogEntry> changelog = await services.Backend.GetChangelogAsync(default).ConfigureAwait(true);
            UpdateAvailability? update = UpdateCheck.Evaluate(changelog, VersionInfo.Display, VersionInfo.Build);
            // The auto-check result decides if a banner is warranted; only then is the update
            // stored and offered.
            if (!UpdateAutoCheck.ShowsBanner(UpdateAutoCheck.For(update)))
            {
                return;
            }
            if (update?.LatestVersion is not { } version)
            {
                return;
            }

            services.PendingUpdate = update;
            _mainWindow?.ShowUpdateBanner(version);
            OfferUpdateCapsule(update);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Builds the overlay windows and wires session, hotkey and service events; DetachSessions
    /// removes the same handlers.
    /// </summary>
    private void AttachSessions()
    {
        AppServices services = AppServices.Shared;
        _hudWindow = new HudWindow();
        if (_isHudShowPending)
        {
            DeferHudShow();
        }
        // Runs after the HUD exists, because the notice is shown in it.
        _hudWindow.ShowHistoryRequested = ShowHistoryFromShortcut;
        ShowUpdatedNoticeIfAny();
        _copiedResultWindow = new CopiedResultWindow();
        services.Dictation.StateChanged += OnDictationStateChanged;
        _variantsWindow = new VariantsWindow();
        _variantsWindow.VariantChosen += OnVariantChosen;
        _variantsWindow.Dismissed += OnVariantsDismissed;
        services.Ask.StateChanged += OnAskStateChanged;
        // Added before OnDictateHotkeyPressed, so the Start-menu check is scheduled before the
        // voice dialog is closed.
        services.Hotkeys.DictateHotkeyPressed += CheckStartMenuAfterDictate;
        services.Hotkeys.DictateHotkeyPressed += OnDictateHotkeyPressed;
        services.Hotkeys.ComboHotkeyPressed += OnComboHotkeyPressed;
        services.Ask.FeatureBlocked += OnFeatureBlocked;
        // Sessions attach to hotkeys only after the app's own handlers are on.
        services.Dictation.Attach(services.Hotkeys);
        services.Ask.Attach(services.Hotkeys);
        // The hotkey service asks this callback whether a hold may start a new session.
        services.Hotkeys.HoldSessionIdle = AreHoldSessionsIdle;
        services.Hotkeys.HoldFinished += OnHoldFinished;
        services.Hotkeys.HoldCancelled += OnHoldCancelled;
        services.Hotkeys.ComboHotkeyPressed += OnVoiceDialogHotkey;
        services.Hotkeys.EscapePressed += OnEscapePressed;
        services.LocalCaptionChanged += OnLocalCaptionChanged;
        services.MicrophoneAnnounced += OnMicrophoneAnnounced;
        services.DictLearned += OnDictLearned;
        try
        {
            // Started last so no hotkey fires before every handler is in place; a failure leaves
            // the app running without hotkeys.
            services.Hotkeys.Start();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// May be raised off the UI thread, so the HUD update is posted to the Dispatcher.
    /// </summary>
    private void OnLocalCaptionChanged(string? caption)
    {
        try
        {
            Dispatcher.InvokeAsync(() => _hudWindow?.ShowLiveCaption(caption));
        }
        catch (Exception) { }
    }

    private void OnMicrophoneAnnounced(string name, OverlaySource source)
    {
        // Shows the microphone name in the caption area; the source is not used.
        OnLocalCaptionChanged(name);
    }

    private void OnDictLearned(string term)
    {
        try
        {
            // The undo action stays available for DictateSession.UndoWindow.
            Dispatcher.InvokeAsync(() => _hudWindow?.BeginProgressMessage(
                DictLearnNotice.Message(term), L.T("撤销"), DictateSession.UndoWindow, () => UndoDictLearned(term)));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Queues deletion of the learned term and confirms in the HUD for two seconds.
    /// </summary>
    private void UndoDictLearned(string term)
    {
        AppServices.Shared.QueueDictionaryDeletion(term);
        _hudWindow?.BeginProgressMessage(DictLearnNotice.UndoneMessage, null, TimeSpan.FromSeconds(2), null);
    }

    /// <summary>
    /// Reads stages without taking the sessions' locks, since the hotkey service calls it from its
    /// own context.
    /// </summary>
    private static bool AreHoldSessionsIdle()
    {
        return HoldToTalkTiming.SessionsIdle(
            AppServices.Shared.Dictation.StageWithoutLock,
            AppServices.Shared.Ask.StageWithoutLock);
    }

    private void OnEscapePressed()
    {
        try
        {
            Dispatcher.InvokeAsync(HandleEscapePressed);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The HUD and copy window update on the UI thread; usage reporting runs on the calling thread
    /// right after.
    /// </summary>
    private void OnDictationStateChanged(DictateSessionState state)
    {
        try
        {
            Dispatcher.InvokeAsync(() =>
            {
                _hudWindow?.ApplyStatus(OverlayStatus.From(state));
                _copiedResultWindow?.Apply(state);
            });
        }
        catch (Exception) { }

        // ReportUse runs when Observe returns true for the recording flag.
        if (dictateMeterEdge.Observe(state.Stage == DictateStage.Recording))
        {
            ReportUse();
        }
    }

    /// <summary>
    /// Sync and remote config work go to the thread pool so the state-change caller isn't held up.
    /// </summary>
    private static void ReportUse()
    {
        try
        {
            ThreadPool.QueueUserWorkItem(OnRemoteConfigUsed);
        }
        catch (Exception) { }
    }

    private static void OnRemoteConfigUsed(object? state)
    {
        try
        {
            AppServices.Shared.UserDataSync.Request(UserDataSyncTrigger.Used);
            _ = AppServices.Shared.RemoteConfig.OnUseAsync();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Same pattern as OnDictationStateChanged, but the variants window also follows ask state.
    /// </summary>
    private void OnAskStateChanged(AskSessionState state)
    {
        try
        {
            Dispatcher.InvokeAsync(() =>
            {
                // A queued update for a state that has since been replaced is dropped, so windows
                // never go back to an older state.
                if (!ReferenceEquals(state, AppServices.Shared.Ask.State))
                {
                    return;
                }
                _hudWindow?.ApplyStatus(OverlayStatus.From(state));
                _variantsWindow?.Apply(state);
                _copiedResultWindow?.Apply(state);
            });
        }
        catch (Exception) { }

        if (askMeterEdge.Observe(state.Stage == AskStage.Recording))
        {
            ReportUse();
        }
    }

    private void OnVariantsDismissed()
    {
        AppServices.Shared.Ask.DismissVariants();
    }

    /// <summary>
    /// The task's exception is read either now or in a faulted-only continuation, which marks it
    /// observed so it won't reach the unobserved-task handler.
    /// </summary>
    private void OnVariantChosen(int index)
    {
        Task choosing = AppServices.Shared.Ask.ChooseVariantAsync(index, default);
        if (choosing.IsCompleted)
        {
            _ = choosing.Exception;
            return;
        }
        choosing.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Only the VoiceDialog action toggles the dialog; other combo actions are left to
    /// OnComboHotkeyPressed.
    /// </summary>
    private void OnVoiceDialogHotkey(HotkeyAction action)
    {
        if (action != HotkeyAction.VoiceDialog)
        {
            return;
        }
        try
        {
            Dispatcher.InvokeAsync(ToggleVoiceDialog);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Ends a hold-to-talk for dictation or for the ask action; errors are observed the same way as
    /// in OnVariantChosen.
    /// </summary>
    private void OnHoldFinished(HotkeyAction action)
    {
        AppServices services = AppServices.Shared;
        Task finishing = action == HotkeyAction.Dictate
            ? services.Dictation.FinishHoldToTalkAsync(default)
            : services.Ask.FinishHoldToTalkAsync(action, default);
        if (finishing.IsCompleted)
        {
            _ = finishing.Exception;
        }
        else
        {
            finishing.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        // A dictate hold also gets the Start-menu check, as the pressed hotkey does.
        if (action == HotkeyAction.Dictate)
        {
            CheckStartMenuAfterDictate();
        }
    }

    /// <summary>
    /// Dictation cancels its own hold; any other action goes to the ask session with the action.
    /// </summary>
    private static void OnHoldCancelled(HotkeyAction action)
    {
        AppServices services = AppServices.Shared;
        if (action == HotkeyAction.Dictate)
        {
            services.Dictation.CancelHoldToTalk();
            return;
        }
        services.Ask.CancelHoldToTalk(action);
    }

    /// <summary>
    /// Starting dictation closes any open voice dialog.
    /// </summary>
    private void OnDictateHotkeyPressed()
    {
        try
        {
            Dispatcher.InvokeAsync(CloseVoiceDialog);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Closes the voice dialog only when the action's feature is On, so a blocked combo leaves it
    /// open.
    /// </summary>
    private void OnComboHotkeyPressed(HotkeyAction action)
    {
        if (action == HotkeyAction.VoiceDialog)
        {
            return;
        }
        if (FeatureGate.StateOf(action, AppServices.Shared.Entitlements.Current) != FeatureGate.State.On)
        {
            return;
        }
        try
        {
            Dispatcher.InvokeAsync(CloseVoiceDialog);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Only when dictation was triggered by a chord with the Ctrl+Win gesture, it checks after 250
    /// ms whether the Start menu took the foreground; if so and the switch is allowed, it moves to
    /// double-tap Ctrl and shows a hint.
    /// </summary>
    private void CheckStartMenuAfterDictate()
    {
        AppServices services = AppServices.Shared;
        bool lastDictateWasChord = services.Hotkeys.LastDictateTriggerWasChord;
        if (!lastDictateWasChord || services.DictateGesture() != DictateGesture.CtrlWin)
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                // The delay gives the Start menu time to open before the foreground window is
                // read.
                await Task.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
                (string processName, string windowClass, _) = UiaTextTarget.ForegroundSnapshot();
                if (!ShellSurfaceRules.LooksLikeHotkeyOpenedTheStartMenu(services.DictateGesture(), lastDictateWasChord, processName, windowClass))
                {
                    return;
                }
                if (!DictateGestureAutoSwitch.ShouldSwitch(services.DictateGesture(), true))
                {
                    return;
                }

                // Runs on a pool thread; the hint is posted to the UI thread.
                services.SetDictateGesture(DictateGesture.DoubleTapCtrl);
                Dispatcher.InvokeAsync(() =>
                    _hudWindow?.ApplyStatus(OverlayStatus.Hint(DictateGestureAutoSwitch.SwitchedMessage)));
            }
            catch (Exception) { }
        });
    }

    private void CloseVoiceDialog()
    {
        _voiceDialogWindow?.Close();
    }

    /// <summary>
    /// Returns true only for On; Locked also shows the upgrade dialog, and any other state is
    /// refused silently.
    /// </summary>
    private bool EnsureFeatureAllowed(FeatureGate.State state)
    {
        if (state == FeatureGate.State.On)
        {
            return true;
        }
        if (state == FeatureGate.State.Locked)
        {
            ShowUpgradeDialog();
        }
        return false;
    }

    /// <summary>
    /// Only a Locked feature brings up the upgrade prompt, posted to the UI thread.
    /// </summary>
    private void OnFeatureBlocked(HotkeyAction action, FeatureGate.State state)
    {
        if (state != FeatureGate.State.Locked)
        {
            return;
        }
        try
        {
            Dispatcher.InvokeAsync(ShowUpgradeDialog);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Re-entrancy guarded; the flag also keeps restart notices and announcement popups away while
    /// the modal dialog is up.
    /// </summary>
    private void ShowUpgradeDialog()
    {
        if (_isUpgradeDialogOpen)
        {
            return;
        }

        _isUpgradeDialogOpen = true;
        try
        {
            MainWindow? owner = _mainWindow;
            UpgradeDialog dialog = UpgradeDialog.For(null, owner is { IsVisible: true } ? owner : null, UpgradeReason.ProFeature);
            dialog.ShowDialog();
            if (dialog.Purchased)
            {
                AppServices.Shared.RequestQuotaRefreshAsync();
            }
        }
        catch (Exception) { }
        finally
        {
            _isUpgradeDialogOpen = false;
        }
    }

    /// <summary>
    /// A failed window, or none, leads to OpenVoiceDialog; the decision helper says when an open
    /// window should close instead.
    /// </summary>
    internal void ToggleVoiceDialog()
    {
        VoiceDialogWindow? open = _voiceDialogWindow;
        if (VoiceDialogToggleDecision.ShouldClose(open is not null, open?.FailedToStart ?? false))
        {
            open!.Close();
            return;
        }
        OpenVoiceDialog();
    }

    /// <summary>
    /// The entitlement check applies only when a new window will be built; an existing working
    /// window is just focused.
    /// </summary>
    internal void OpenVoiceDialog()
    {
        VoiceDialogWindow? existing = _voiceDialogWindow;
        if (existing is null || existing.FailedToStart)
        {
            if (!EnsureFeatureAllowed(FeatureGate.StateOf(FeatureGate.Feature.VoiceAgent, AppServices.Shared.Entitlements.Current)))
            {
                return;
            }
        }

        AppServices services = AppServices.Shared;
        // Any dictation or ask session is cancelled before the voice dialog takes over.
        services.Dictation.Cancel();
        services.Ask.Cancel();
        // Re-read after the feature check, which can show a modal upgrade dialog during which the
        // field may change.
        existing = _voiceDialogWindow;
        if (existing is not null)
        {
            if (!existing.FailedToStart)
            {
                if (existing.WindowState == WindowState.Minimized)
                {
                    existing.WindowState = WindowState.Normal;
                }
                existing.Activate();
                return;
            }
            // A window that failed to start is closed and replaced with a fresh one.
            existing.Close();
        }

        // Owned by the main window only when that window is visible.
        VoiceDialogWindow dialog = VoiceDialogWindow.For(_mainWindow is { IsVisible: true } main ? main : null);
        _voiceDialogWindow = dialog;
        // The field is cleared only if it still refers to this dialog, so a replacement is not
        // lost.
        dialog.Closed += (_, _) =>
        {
            if (_voiceDialogWindow == dialog)
            {
                _voiceDialogWindow = null;
            }
        };
        dialog.Show();
        ReportUse();
    }

    /// <summary>
    /// Hotkeys stop first so no event arrives while handlers are removed; any failure is ignored
    /// and the window fields are still cleared.
    /// </summary>
    private void DetachSessions()
    {
        try
        {
            AppServices services = AppServices.Shared;
            services.Hotkeys.Stop();
            services.Dictation.Detach(services.Hotkeys);
            services.Dictation.StateChanged -= OnDictationStateChanged;
            services.Ask.Detach(services.Hotkeys);
            services.Ask.StateChanged -= OnAskStateChanged;
            services.Ask.FeatureBlocked -= OnFeatureBlocked;
            services.Hotkeys.ComboHotkeyPressed -= OnVoiceDialogHotkey;
            services.Hotkeys.DictateHotkeyPressed -= CheckStartMenuAfterDictate;
            services.Hotkeys.DictateHotkeyPressed -= OnDictateHotkeyPressed;
            services.Hotkeys.ComboHotkeyPressed -= OnComboHotkeyPressed;
            services.Hotkeys.HoldFinished -= OnHoldFinished;
            services.Hotkeys.HoldCancelled -= OnHoldCancelled;
            services.Hotkeys.HoldSessionIdle = null;
            services.LocalCaptionChanged -= OnLocalCaptionChanged;
            services.MicrophoneAnnounced -= OnMicrophoneAnnounced;
            services.DictLearned -= OnDictLearned;
            services.Capture.Dispose();
        }
        catch (Exception) { }

        _hudWindow = null;
        _variantsWindow = null;
        _copiedResultWindow = null;
        _voiceDialogWindow = null;
    }

    /// <summary>
    /// Returns false only when another process already owns the mutex. On any exception it returns
    /// true, so the launch proceeds as the owner.
    /// </summary>
    private bool TryAcquireSingleInstance()
    {
        try
        {
            // initiallyOwned is true, so the creating process holds the mutex until OnExit
            // releases it.
            _instanceLock = new System.Threading.Mutex(true, InstanceLockName, out bool createdNew);
            if (!createdNew)
            {
                // The handle is disposed without releasing, because this process never owned it.
                _instanceLock.Dispose();
                _instanceLock = null;
                return false;
            }

            // Auto-reset means each Set wakes one wait and resets, so repeated launches each bring
            // the window forward.
            _activateSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateSignalName, out _);
            _activateWait = ThreadPool.RegisterWaitForSingleObject(_activateSignal, OnActivateSignaled, null, -1, false);
            _quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Zendalin.App.Quit", out _);
            _quitWait = ThreadPool.RegisterWaitForSingleObject(_quitSignal, OnQuitSignaled, null, -1, true);
            return true;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Opens the running instance's event only if it exists; failure to signal is ignored and this
    /// copy just exits.
    /// </summary>
    private static void SignalRunningInstance()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(ActivateSignalName, out EventWaitHandle? signal))
            {
                using (signal)
                {
                    signal.Set();
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Logged in leads to the main window; otherwise the welcome window, unless this is the
    /// background launch's first call.
    /// </summary>
    private void ShowMenusOrWelcome()
    {
        if (AppServices.Shared.IsLoggedIn())
        {
            ShowMenusAndDismissWelcome();
            return;
        }

        if (_startHidden)
        {
            _startHidden = false;
            return;
        }

        // A main window from an earlier session is hidden while signed out.
        _mainWindow?.Hide();
        // The welcome window is built once and reused until login closes it.
        if (_welcomeWindow is null)
        {
            _welcomeWindow = new WelcomeWindow();
            _welcomeWindow.LoggedIn += OnLoggedIn;
            _welcomeWindow.Closed += OnWelcomeClosed;
        }
        _welcomeWindow.Show();
        _welcomeWindow.Activate();
    }

    /// <summary>
    /// The field is cleared before Close so OnWelcomeClosed sees null and doesn't quit.
    /// </summary>
    internal void ShowMenusAndDismissWelcome()
    {
        WelcomeWindow? welcome = _welcomeWindow;
        _welcomeWindow = null;
        welcome?.Close();

        bool isNewWindow = _mainWindow is null;
        _mainWindow ??= new MainWindow();
        // Handlers and the pending update banner are set only when the window is first built, to
        // avoid duplicate subscriptions.
        if (isNewWindow)
        {
            _mainWindow.Activated += HandleMainWindowActivated;
        }
        if (isNewWindow && AppServices.Shared.PendingUpdate?.LatestVersion is { } available)
        {
            _mainWindow.ShowUpdateBanner(available);
        }

        // A background launch still builds the main window but keeps it hidden the first time.
        if (_startHidden)
        {
            _startHidden = false;
            return;
        }

        _mainWindow.Show();
        _mainWindow.Activate();
    }

    /// <summary>
    /// Clears cached account data, announcements and sync, then returns to the welcome window.
    /// </summary>
    public void OnSignedOut()
    {
        AppServices.Shared.ContextCache.Reset();
        AppServices.Shared.CacheDictionary(Array.Empty<string>());
        AppServices.Shared.ApplyKnowledge(Array.Empty<KnowledgeItem>());
        _voiceDialogWindow?.Close();
        AppServices.Shared.Announcements.Reset();
        AppServices.Shared.UserDataSync.Stop();
        // The bump makes any in-flight soul load or switch drop its result.
        _soulsGeneration++;
        _soulsState = new SoulsPageState([], [], null, false, null, false);
        _isSoulOperationActive = false;
        _mainWindow?.RenderQuota(null);
        ShowMenusOrWelcome();
    }

    private void CreateTrayIcon()
    {
        WinForms.ContextMenuStrip menu = new WinForms.ContextMenuStrip
        {
            ShowImageMargin = false,
            Font = new System.Drawing.Font("Segoe UI", 9.5f),
            Padding = new WinForms.Padding(0, 4, 0, 4),
        };
        // The menu is rebuilt at every opening so the theme, bindings and entitlements are
        // current.
        menu.Opening += (_, _) =>
        {
            menu.Renderer = new MenuRenderer(ThemeManager.IsDark);
            BuildTrayMenu(menu);
        };
        menu.Renderer = new MenuRenderer(ThemeManager.IsDark);
        BuildTrayMenu(menu);

        _trayIcon = new WinForms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "Zendalin",
            Visible = true,
            ContextMenuStrip = menu,
        };
        // Only a left click opens the window; right click shows the menu.
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
            {
                ShowMainWindow();
            }
        };
    }

    /// <summary>
    /// Clears and repopulates the tray menu; if building the entries fails, it falls back to Open,
    /// a separator and Quit.
    /// </summary>
    private void BuildTrayMenu(WinForms.ContextMenuStrip menu)
    {
        menu.Items.Clear();
        IReadOnlyList<TrayMenuItem> entries;
        try
        {
            entries = TrayMenu.Items(
                AppServices.Shared.Bindings(),
                VersionInfo.Marketing,
                AppServices.Shared.DictateGestureTitle(),
                AppServices.Shared.Entitlements.Current);
        }
        catch (Exception)
        {
            entries =
            [
                new TrayMenuItem(TrayCommand.OpenMainWindow, TrayMenu.OpenTitle, ""),
                TrayMenuItem.Separator,
                new TrayMenuItem(TrayCommand.Quit, TrayMenu.QuitTitle, ""),
            ];
        }

        foreach (TrayMenuItem entry in entries)
        {
            if (entry.IsSeparator)
            {
                menu.Items.Add(new WinForms.ToolStripSeparator());
            }
            else
            {
                // Non-separator entries always carry a command.
                TrayCommand command = entry.Command!.Value;
                WinForms.ToolStripMenuItem item = new WinForms.ToolStripMenuItem(entry.Title)
                {
                    ShortcutKeyDisplayString = entry.Trailing,
                    ShowShortcutKeys = entry.Trailing.Length > 0,
                };
                if (command == TrayCommand.SelectSoul)
                {
                    BuildSoulsMenu(item);
                    // The souls submenu first shows cached state, then reloads from the backend
                    // each time it opens.
                    item.DropDownOpening += async (_, _) => await LoadSoulsMenuAsync(item);
                }
                else if (command == TrayCommand.SelectMicrophone)
                {
                    BuildMicrophoneMenu(item);
                    // The device list is read again at each opening so plugged-in microphones
                    // appear.
                    item.DropDownOpening += (_, _) => BuildMicrophoneMenu(item);
                }
                else
                {
                    item.Click += (_, _) => RunTrayCommand(command);
                }
                menu.Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Signed out shows a single sign-in item. Otherwise presets and custom souls are listed, with
    /// a separator only between non-empty groups, then a disabled placeholder if empty and a
    /// disabled sync error line.
    /// </summary>
    private void BuildSoulsMenu(WinForms.ToolStripMenuItem menuItem)
    {
        // Async reloads can finish after the menu item was disposed by a rebuild.
        if (menuItem.IsDisposed)
        {
            return;
        }

        menuItem.DropDownItems.Clear();
        if (AppServices.Shared.Tokens.Get() is null)
        {
            WinForms.ToolStripMenuItem signIn = new WinForms.ToolStripMenuItem(L.T("登录"));
            signIn.Click += OnSignInMenuClicked;
            menuItem.DropDownItems.Add(signIn);
            return;
        }

        foreach (IReadOnlyList<Soul> group in new[] { _soulsState.Presets, _soulsState.CustomSouls })
        {
            if (group.Count == 0)
            {
                continue;
            }
            if (menuItem.DropDownItems.Count > 0)
            {
                menuItem.DropDownItems.Add(new WinForms.ToolStripSeparator());
            }
            foreach (Soul soul in group)
            {
                WinForms.ToolStripMenuItem soulItem = new WinForms.ToolStripMenuItem(SoulsPageState.DisplayName(soul))
                {
                    Checked = _soulsState.IsActive(soul),
                    Enabled = !_isSoulOperationActive,
                };
                soulItem.Click += async (_, _) => await SetActiveSoulAsync(soul);
                menuItem.DropDownItems.Add(soulItem);
            }
        }

        // The placeholder reads as syncing while loading, otherwise as empty.
        if (menuItem.DropDownItems.Count == 0)
        {
            menuItem.DropDownItems.Add(new WinForms.ToolStripMenuItem(
                _soulsState.IsLoading ? SoulsPageState.SyncingText : SoulPickerState.EmptyText)
            {
                Enabled = false,
            });
        }

        if (_soulsState.SyncError is { } syncError)
        {
            menuItem.DropDownItems.Add(new WinForms.ToolStripSeparator());
            menuItem.DropDownItems.Add(new WinForms.ToolStripMenuItem(syncError) { Enabled = false });
        }
    }

    /// <summary>
    /// Automatic is checked when no preference is set or the saved device is absent. With devices
    /// "A" and "B" and a saved "C", selected becomes empty and only Automatic is checked.
    /// </summary>
    private void BuildMicrophoneMenu(WinForms.ToolStripMenuItem menuItem)
    {
        if (menuItem.IsDisposed)
        {
            return;
        }

        menuItem.DropDownItems.Clear();
        AppServices services = AppServices.Shared;
        IReadOnlyList<string> devices = WaveInAudioCapture.EnumerateDeviceNames();
        string preferred = services.Preferences.Load().String("zendalin.windows.preferredMicrophoneId", null) ?? "";
        string selected = devices.Contains(preferred) ? preferred : "";

        WinForms.ToolStripMenuItem automatic = new WinForms.ToolStripMenuItem(SettingsPageState.MicrophoneAutomaticTitle)
        {
            Checked = selected.Length == 0,
        };
        automatic.Click += (_, _) => services.SetPreferredMicrophone("");
        menuItem.DropDownItems.Add(automatic);
        if (devices.Count > 0)
        {
            menuItem.DropDownItems.Add(new WinForms.ToolStripSeparator());
        }

        foreach (string device in devices)
        {
            WinForms.ToolStripMenuItem deviceItem = new WinForms.ToolStripMenuItem(device)
            {
                Checked = device == selected,
            };
            deviceItem.Click += (_, _) => services.SetPreferredMicrophone(device);
            menuItem.DropDownItems.Add(deviceItem);
        }
    }

    /// <summary>
    /// Fetches system souls, preset order, custom souls and the active soul, then replaces the
    /// state only if no newer operation started and the cached active soul is unchanged.
    /// </summary>
    private async Task LoadSoulsMenuAsync(WinForms.ToolStripMenuItem menuItem)
    {
        AppServices services = AppServices.Shared;
        if (services.Tokens.Get() is null)
        {
            BuildSoulsMenu(menuItem);
            return;
        }
        // During a switch the menu is just redrawn from current state.
        if (_isSoulOperationActive)
        {
            BuildSoulsMenu(menuItem);
            return;
        }

        // The generation and cache snapshot taken here are compared after the awaits.
        long generation = ++_soulsGeneration;
        (string Id, string Prompt, string Emoji) cacheBefore = ReadActiveSoulCache();
        // The loading state is shown at once, before the fetches start.
        _soulsState = _soulsState with { IsLoading = true };
        BuildSoulsMenu(menuItem);
        try
        {
            IReadOnlyList<Soul> systemSouls = await services.Backend.GetSystemSoulsAsync(default);
            IReadOnlyList<string> presetOrder = await services.Backend.GetPresetOrderAsync(default);
            IReadOnlyList<Soul> souls = await services.Backend.GetSoulsAsync(default);
            string activeSoulId = await services.Backend.GetActiveSoulAsync(default);
            if (generation != _soulsGeneration)
            {
                return;
            }
            // If the active soul cache changed during the fetch, the fetched active id may be out
            // of date, so only the loading flag is cleared.
            if (cacheBefore != ReadActiveSoulCache())
            {
                _soulsState = _soulsState with { IsLoading = false };
                BuildSoulsMenu(menuItem);
                return;
            }

            _soulsState = new SoulsPageState(SoulsPageState.OrderPresets(systemSouls, presetOrder), souls, activeSoulId, false, null, false);
            if (_soulsState.ActiveSoul is { } activeSoul)
            {
                // The backend's active soul is written to the local cache.
                services.CacheActiveSoul(activeSoul);
            }
            _mainWindow?.OnActiveSoulChanged();
        }
        catch (Exception ex)
        {
            // A stale failure is dropped; a current one keeps the old lists and shows the error.
            if (generation != _soulsGeneration)
            {
                return;
            }
            _soulsState = _soulsState with
            {
                IsLoading = false,
                SyncError = PageErrors.Describe(ex, SoulsPageState.SyncErrorPrefix),
            };
        }
        BuildSoulsMenu(menuItem);
    }

    /// <summary>
    /// Switches optimistically: the state and cache change before the backend call; on failure they
    /// roll back only if this is still the latest operation and the cache still holds what this
    /// call wrote.
    /// </summary>
    private async Task SetActiveSoulAsync(Soul soul)
    {
        AppServices services = AppServices.Shared;
        if (services.Tokens.Get() is null || _isSoulOperationActive)
        {
            return;
        }

        long generation = ++_soulsGeneration;
        // Snapshots of state and cache are taken before the change so a failure can restore them.
        SoulsPageState previousState = _soulsState;
        (string Id, string Prompt, string Emoji) previousCache = ReadActiveSoulCache();
        _isSoulOperationActive = true;
        _soulsState = _soulsState with { ActiveSoulId = soul.Id, IsLoading = false, SyncError = null };
        services.CacheActiveSoul(soul);
        (string Id, string Prompt, string Emoji) appliedCache = ReadActiveSoulCache();
        _mainWindow?.OnActiveSoulChanged();
        try
        {
            await services.Backend.SetActiveSoulAsync(soul.Id, default);
        }
        catch (Exception ex)
        {
            if (generation == _soulsGeneration && appliedCache == ReadActiveSoulCache())
            {
                _soulsState = previousState with
                {
                    IsLoading = false,
                    SyncError = PageErrors.Describe(ex, L.T("切换失败：")),
                };
                services.Preferences.Update(snapshot => snapshot
                    .With("zendalin.windows.cache.activeSoulId", previousCache.Id)
                    .With("zendalin.windows.cache.activeSoulPrompt", previousCache.Prompt)
                    .With("zendalin.windows.cachedActiveSoulEmoji", previousCache.Emoji));
                _mainWindow?.OnActiveSoulChanged();
            }
        }
        finally
        {
            // A newer operation owns the busy flag, so only the latest one clears it.
            if (generation == _soulsGeneration)
            {
                _isSoulOperationActive = false;
            }
        }
    }

    /// <summary>
    /// Returns empty strings for missing values, so tuple equality compares reliably.
    /// </summary>
    private static (string Id, string Prompt, string Emoji) ReadActiveSoulCache()
    {
        PreferenceSnapshot snapshot = AppServices.Shared.Preferences.Load();
        return (
            snapshot.String("zendalin.windows.cache.activeSoulId", "") ?? "",
            snapshot.String("zendalin.windows.cache.activeSoulPrompt", "") ?? "",
            snapshot.String("zendalin.windows.cachedActiveSoulEmoji", "") ?? "");
    }

    private void RunTrayCommand(TrayCommand command)
    {
        AppServices services = AppServices.Shared;
        switch (command)
        {
            case TrayCommand.OpenMainWindow:
                ShowMainWindow();
                return;
            case TrayCommand.OpenSettings:
                ShowMainWindow();
                _mainWindow?.SelectPage(ShellItem.Settings);
                return;
            case TrayCommand.AddDictionaryWord:
                ShowMainWindow();
                _mainWindow?.AddDictionaryWord();
                return;
            case TrayCommand.VoiceDialog:
                OpenVoiceDialog();
                return;
            case TrayCommand.Dictate:
                CloseVoiceDialog();
                services.Dictation.OnHotkey();
                return;
            case TrayCommand.Ask:
                // Ask and translate close the voice dialog only when their feature is On; the
                // session's hotkey entry is called either way.
                if (FeatureGate.StateOf(HotkeyAction.Ask, services.Entitlements.Current) == FeatureGate.State.On)
                {
                    CloseVoiceDialog();
                }
                services.Ask.OnHotkey(HotkeyAction.Ask);
                return;
            case TrayCommand.Translate:
                if (FeatureGate.StateOf(HotkeyAction.Translate, services.Entitlements.Current) == FeatureGate.State.On)
                {
                    CloseVoiceDialog();
                }
                services.Ask.OnHotkey(HotkeyAction.Translate);
                return;
            case TrayCommand.CheckForUpdates:
                // Not awaited; the method reports its own errors in a message box.
                CheckForUpdatesManuallyAsync();
                return;
            case TrayCommand.Quit:
                ExitApplication();
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Loads the icon from the app resources; a missing resource or load error falls back to the
    /// system application icon.
    /// </summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            using Stream? stream = GetResourceStream(new Uri("pack://application:,,,/Assets/Zendalin.ico", UriKind.Absolute))?.Stream;
            if (stream is not null)
            {
                return new System.Drawing.Icon(stream);
            }
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// Without a main window or login, routes through ShowMenusOrWelcome; otherwise restores,
    /// activates and raises the window.
    /// </summary>
    private void ShowMainWindow()
    {
        if (_mainWindow is null || !AppServices.Shared.IsLoggedIn())
        {
            ShowMenusOrWelcome();
            return;
        }

        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }
        _mainWindow.Activate();
        // Setting Topmost on and off brings the window above others without leaving it always on
        // top.
        _mainWindow.Topmost = true;
        _mainWindow.Topmost = false;
    }

    private void ExitApplication()
    {
        IsShuttingDown = true;
        Shutdown();
    }

    /// <summary>
    /// Releases everything OnStartup acquired: session hooks and background context only when this
    /// process owned the instance, then tray, timer, signals and mutex.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        IsShuttingDown = true;
        if (_ownsInstance)
        {
            DetachSessions();
            AppServices.Shared.StopBackgroundContext();
        }
        if (_trayIcon is not null)
        {
            // Hiding before Dispose removes the icon from the tray at once.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
        if (_updateCheckTimer is not null)
        {
            AppServices.Shared.Clipboard.Stop();
        }
        _updateCheckTimer?.Stop();
        _activateWait?.Unregister(null);
        _activateSignal?.Dispose();
        _quitWait?.Unregister(null);
        _quitSignal?.Dispose();
        if (_instanceLock is not null)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread doesn't own the
                // mutex; that is ignored and the handle is still disposed.
                _instanceLock.ReleaseMutex();
            }
            catch (ApplicationException) { }
            _instanceLock.Dispose();
            _instanceLock = null;
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Clears the pending flag only once the HUD exists; no orb when the dictate gesture is
    /// Disabled.
    /// </summary>
    private void ShowHudIfNeeded()
    {
        if (_hudWindow is null)
        {
            return;
        }

        _isHudShowPending = false;
        if (AppServices.Shared.DictateGesture() == DictateGesture.Disabled)
        {
            return;
        }
        _hudWindow.ShowOrb();
    }

    private void OnUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marked handled so the app keeps running after the exception is logged and shown.
        e.Handled = true;
        crashLog.Write("dispatcher", e.Exception, false);
        // 提示框还开着时再来的异常只落盘，不再叠第二个框。
        if (_dismissingUnhandledException)
        {
            return;
        }

        _dismissingUnhandledException = true;
        try
        {
            string stack = e.Exception.StackTrace ?? "（无堆栈）";
            // Long stacks are cut to 1,200 characters plus a marker; a 3,000-character stack shows
            // its first 1,200.
            if (stack.Length > 1_200)
            {
                stack = stack[..1_200] + "\n…（已截断）";
            }
            MessageBox.Show(
                $"{e.Exception.GetType().Name}: {e.Exception.Message}\n\n{stack}",
                L.T("Zendalin 出错了（请把这个框截图发回来）"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _dismissingUnhandledException = false;
        }
    }

    private void OnAppDeactivated(object? sender, EventArgs e) => _wasDeactivated = true;

    private void OnUpdateCheckTimerTick(object? sender, EventArgs e)
    {
        CheckForUpdatesAutomaticallyAsync();
    }

    private void OnUpdateOfferTimerTick(object? sender, EventArgs e)
    {
        TryShowUpdateOffer();
    }

    /// <summary>
    /// Returns whether the restarting message actually appeared; false if the app isn't quiet or
    /// the HUD refused or is missing.
    /// </summary>
    private bool TryShowRestartingNotice()
    {
        if (CanShowRestartNotice())
        {
            return _hudWindow?.BeginProgressMessage(UpdateCapsuleNotice.RestartingMessage, null, null, null) ?? false;
        }

        return false;
    }

    /// <summary>
    /// Opens the main window and then its history view.
    /// </summary>
    private void ShowHistoryFromShortcut()
    {
        ShowMainWindow();
        _mainWindow?.ShowHistory();
    }

    // Escape 先交给独立界面（候选条、复制确认条）；都不在场才取消进行中的会话。
    private void HandleEscapePressed()
    {
        if (_variantsWindow?.HandleEscapeIfActive() == true)
        {
            return;
        }
        if (_copiedResultWindow?.HandleEscapeIfActive() == true)
        {
            return;
        }
        _hudWindow?.CancelFromEscape();
    }

    /// <summary>
    /// Runs on a pool thread, so the window is shown via the Dispatcher.
    /// </summary>
    private void OnActivateSignaled(object? state, bool timedOut)
    {
        Dispatcher.BeginInvoke(new Action(ShowMainWindow));
    }

    /// <summary>
    /// Same marshalling for the quit event.
    /// </summary>
    private void OnQuitSignaled(object? state, bool timedOut)
    {
        Dispatcher.BeginInvoke(new Action(ExitApplication));
    }

    /// <summary>
    /// Resets account-bound sync state and quota, then switches windows through a queued call.
    /// </summary>
    internal void OnLoggedIn()
    {
        _mainWindow?.AccountPage.ApplyAccountState();
        _mainWindow?.AccountPage.RefreshPersonalization();
        AppServices.Shared.Clipboard.ResetSyncState();
        AppServices.Shared.HistorySync.ResetForAccountSwitch(DateTimeOffset.UtcNow);
        AppServices.Shared.RestartQuotaLoop();
        AppServices.Shared.UserDataSync.Request(UserDataSyncTrigger.SignedIn);
        Dispatcher.BeginInvoke(new Action(ShowMenusOrWelcome));
    }

    /// <summary>
    /// A non-null field means the user closed the welcome window without logging in, which quits
    /// the app.
    /// </summary>
    private void OnWelcomeClosed(object? sender, EventArgs e)
    {
        if (_welcomeWindow is not null)
        {
            Shutdown();
        }
    }

    /// <summary>
    /// Goes through ShowMainWindow, which shows the welcome window when signed out.
    /// </summary>
    private void OnSignInMenuClicked(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }
}
