/*
 * Models a self-update's progress as an immutable UpdateFlowState snapshot holding the stage,
 * percent, message and whether a download page may be offered. UpdateDialogState combines that
 * snapshot with the latest and current versions, the release notes and whether updating is
 * configured. From these it derives the update dialog's localized texts, progress-bar mode and
 * button states. Nearly every derived value branches on Flow.Stage. PrimaryAction then feeds the
 * primary button's title, its enabled flag and whether a separate download-page link appears.
 * Moving to another stage means building a new state, because the records only carry values fixed
 * at construction.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Install;

namespace Zendalin.Core.Update;

/// <summary>一次自更新过程所处的阶段。</summary>
public enum UpdateStage
{
    /// <summary>还没有开始。</summary>
    Idle,
    /// <summary>正在联网获取最新版本信息。</summary>
    Preparing,
    /// <summary>正在下载安装包。</summary>
    Downloading,
    /// <summary>已经下载完毕，正在校验并准备交给安装器。</summary>
    Verifying,
    /// <summary>安装器已经接管，即将退出本程序。</summary>
    Launching,
    /// <summary>本次更新失败，可以重试或打开下载页。</summary>
    Failed
}

/// <summary>
/// 一次自更新的进度快照。纯数据，不依赖任何 UI 框架。
/// </summary>
public sealed record UpdateFlowState(
    UpdateStage Stage,
    int Percent,
    string Message,
    bool OffersDownloadPage = false)
{
    /// <summary>还没发生任何更新动作。</summary>
    public static UpdateFlowState Idle { get; } = new(UpdateStage.Idle, 0, "");

    /// <summary>更新是否正在进行（取版本信息、下载或校验中）。</summary>
    public bool IsBusy => Stage is UpdateStage.Preparing or UpdateStage.Downloading or UpdateStage.Verifying;
}

/// <summary>对话框主按钮当前应该做什么。UI 层按它选择动作，避免各处自行判断。</summary>
public enum UpdatePrimaryAction
{
    /// <summary>没有可做的事：安装器已经接管等。</summary>
    None,
    /// <summary>开始下载并安装新版本。</summary>
    Install,
    /// <summary>更新服务暂不可用，改为打开官网下载页。</summary>
    OpenDownloadPage
}

/// <summary>
/// 更新提示对话框要展示的全部内容。纯数据投影，不依赖任何 UI 框架。
/// </summary>
public sealed record UpdateDialogState(
    string LatestVersion,
    string CurrentVersion,
    IReadOnlyList<string> Notes,
    UpdateFlowState Flow,
    bool IsConfigured)
{
    /// <summary>对话框标题。</summary>
    public static string Title => L.T("软件更新");

    /// <summary>稍后按钮。</summary>
    public static string LaterButtonTitle => L.T("稍后");

    /// <summary>取消按钮。</summary>
    public static string CancelButtonTitle => L.T("取消");

    /// <summary>确认更新按钮。</summary>
    public static string InstallButtonTitle => L.T("安装更新");

    /// <summary>重试按钮。</summary>
    public static string RetryButtonTitle => L.T("重试");

    /// <summary>改为到官网手动下载的按钮。</summary>
    public static string DownloadPageButtonTitle => L.T("去官网下载");

    /// <summary>没有填写更新说明时的兜底文案。</summary>
    public static string EmptyNotesText => L.T("这一版的更新说明还没写。");

    /// <summary>大标题，直接讲清楚有什么可用。</summary>
    public string Headline => L.T("Zendalin {0} 可以更新了", LatestVersion);

    /// <summary>副标题，告诉用户安装器会接管重启。</summary>
    public string Subheadline => L.T("你现在用的是 {0}。更新会自动下载、安装并重启 Zendalin。", CurrentVersion);

    /// <summary>更新说明正文。没有说明时给一句兜底，永远不留空白。</summary>
    public string NotesText => Notes.Count == 0 ? EmptyNotesText : string.Join("\n", Notes);

    /// <summary>进度条与状态文字是否可见。</summary>
    public bool ShowProgress => Flow.Stage is UpdateStage.Downloading
        or UpdateStage.Verifying or UpdateStage.Launching;

    /// <summary>进度是否无法事先算出百分比（正在取版本信息、正在校验、正在交给安装器）。</summary>
    public bool ProgressIsIndeterminate => Flow.Stage is UpdateStage.Preparing
        or UpdateStage.Verifying or UpdateStage.Launching;

    /// <summary>进度条需要的确定进度值，0-100。</summary>
    public int ProgressPercent => Flow.Percent;

    /// <summary>状态栏文字：下载中附上百分比，否则就是当前消息。</summary>
    public string StatusText => Flow.Stage == UpdateStage.Downloading
        ? $"{Flow.Message} {Flow.Percent}%"
        : Flow.Message;

    /// <summary>状态栏文字是否是一条错误。</summary>
    public bool StatusIsError => Flow.Stage == UpdateStage.Failed;

    /// <summary>主按钮当前应该做什么。</summary>
    public UpdatePrimaryAction PrimaryAction
    {
        // For example, Failed with IsConfigured true yields Install, so PrimaryButtonTitle reads
        // Retry. Idle with IsConfigured false yields OpenDownloadPage, and the title becomes the
        // download-page label.
        get
        {
            // IsBusy covers only Preparing, Downloading and Verifying, so Launching is tested
            // separately. Returning None makes PrimaryEnabled false, which blocks a second trigger
            // while work is running. During Launching, SecondaryEnabled is also false, so both
            // buttons are disabled.
            if (Flow.IsBusy || Flow.Stage == UpdateStage.Launching) return UpdatePrimaryAction.None;
            // Only Idle and Failed reach this line. When updating is not configured, the primary
            // button opens the download page. That also keeps ShowDownloadPageLink false, so the
            // same entry is never shown twice.
            return IsConfigured ? UpdatePrimaryAction.Install : UpdatePrimaryAction.OpenDownloadPage;
        }
    }

    /// <summary>主按钮文字。失败后是重试。</summary>
    public string PrimaryButtonTitle => PrimaryAction == UpdatePrimaryAction.OpenDownloadPage
        ? DownloadPageButtonTitle
        : (Flow.Stage == UpdateStage.Failed ? RetryButtonTitle : InstallButtonTitle);

    /// <summary>主按钮能否点击（进行中禁止重复触发）。</summary>
    public bool PrimaryEnabled => PrimaryAction != UpdatePrimaryAction.None;

    /// <summary>失败后是否额外露出一个下载页入口。下载页已经是主按钮时不再重复露出。</summary>
    public bool ShowDownloadPageLink => Flow.Stage == UpdateStage.Failed
        && Flow.OffersDownloadPage
        && PrimaryAction != UpdatePrimaryAction.OpenDownloadPage;

    /// <summary>次要按钮文字。</summary>
    public string SecondaryButtonTitle => Flow.IsBusy ? CancelButtonTitle : LaterButtonTitle;

    /// <summary>次要按钮能否点击。</summary>
    public bool SecondaryEnabled => Flow.Stage != UpdateStage.Launching;
}
