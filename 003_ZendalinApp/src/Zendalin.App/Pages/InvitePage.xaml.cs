/*
 * Shows the user's invite codes and lets them copy a share text for each one. On load, the page
 * fetches an invite snapshot from the backend. Each change is a copy of the page state made with
 * `with`. It goes through StateChanged, which stores it on the UI thread and repaints every
 * control from it. Each code becomes an InviteCodeRow, which owns its own "copied" flag. A
 * generation stamp makes sure that only the latest copy click turns that flag back off.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Zendalin.App.Controls;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

/// <summary>
/// 邀请好友页。页面状态与文案编排都在 <see cref="InvitePageState"/> 里，这一半只管线程与界面。
/// </summary>
public partial class InvitePage : UserControl
{
    private readonly AppServices services = AppServices.Shared;
    /// <summary>
    /// Rewards are read once from the remote config JSON when the page is built. Current may be
    /// null, in which case null is passed on.
    /// </summary>
    private InvitePageState state = new(null, true, null, InviteRewards.FromConfig(AppServices.Shared.RemoteConfig.Current?.Json));

    public InvitePage()
    {
        InitializeComponent();
        PageHeader.PageTitle = L.T("邀请好友");
        LoadingText.Text = InvitePageState.LoadingText;
        EmptyText.Text = InvitePageState.EmptyCodesText;
        BrushHelpers.ApplyTextTone(ErrorText, true);
        // Painting before the first fetch makes the loading text show at once.
        Apply();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void Apply()
    {
        ErrorText.Text = state.ErrorMessage ?? "";
        PageHeader.Subtitle = state.DetailText;
        HeadlineText.Text = state.HeadlineText;
        // Decides which of the list, error and empty panels is visible, based on
        // state.ListContent.
        VisibilityHelpers.SetListVisibility(state.ListContent, ListPanel, ErrorText, EmptyText, CodeList);
        // New rows are built on every Apply, so any state change also drops a row's pending
        // "copied" look.
        CodeList.ItemsSource = InviteCodeRow.All(state.Codes);
        EarnedText.Text = state.EarnedLine ?? "";
        EarnedPanel.Visibility = VisibilityHelpers.ToVisibility(state.EarnedLine is not null);
    }

    /// <summary>状态变化时同步到界面上来。</summary>
    private void StateChanged(InvitePageState next) => Dispatcher.Invoke(() =>
    {
        // The state is only ever written inside this dispatcher call, so state and controls change
        // together on the UI thread.
        state = next;
        Apply();
    });

    /// <summary>
    /// 刷新：重新拉取邀请数据。
    /// </summary>
    private async Task ReloadAsync()
    {
        // Clears any earlier error so that a retry shows only the loading text.
        StateChanged(state with { IsLoading = true, ErrorMessage = null });

        try
        {
            // Reads `state` again after the await, so the loading flag set above is carried
            // forward. ErrorMessage stays null from the previous step.
            var next = state with { Snapshot = await services.Backend.GetInvitesAsync(), IsLoading = false };
            StateChanged(next);
        }
        catch (Exception error)
        {
            // The earlier Snapshot is kept, so a failed reload still shows the last codes
            // alongside the error.
            StateChanged(state with
            {
                IsLoading = false,
                ErrorMessage = PageErrors.Describe(error, L.T("加载失败："))
            });
        }
    }

    // 复制这一行的分享文案；过一会儿把这一行的"已复制"复位。
    private async void Copy(object sender, RoutedEventArgs e)
    {
        // The sender sits in a row template, so its DataContext is that row's InviteCodeRow.
        var row = (InviteCodeRow)((FrameworkElement)sender).DataContext;

        // Snapshot is null until the first successful fetch, so the template may be null here.
        var text = InvitePageState.ShareText(state.Snapshot?.ShareTextTemplate, row.Code);
        try
        {
            // If the clipboard cannot be opened, the call throws. The user then gets a toast and
            // the row is never marked.
            Clipboard.SetText(text);
        }
        catch (Exception error)
        {
            ToastHost.Show(this, PageErrors.Describe(error, L.T("复制失败：")), true);
            return;
        }

        // For example, a click at 0 s returns stamp 1 and a click at 1 s returns stamp 2. At 1.6 s
        // the first reset sees 2 ≠ 1 and leaves the row lit. The reset at 2.6 s then clears it.
        var stamp = row.MarkCopied();
        await Task.Delay(1600);
        row.ClearCopied(stamp);
    }
}

/// <summary>
/// 一行邀请码。每行的复制态归自己管：点一行的"复制"只该让那一行说"已复制"。
///
/// 连点两下时，第一次的复位发现印戳已经不是自己的，就不关灯。
/// </summary>
public sealed class InviteCodeRow : INotifyPropertyChanged
{
    /// <summary>
    /// Goes up by one on each copy. Only the stamp from the most recent copy may clear the flag.
    /// </summary>
    private int generation;
    private bool copied;

    private InviteCodeRow(InviteCode code)
    {
        Code = code.Code;
        StatusText = InvitePageState.StatusText(code);
        CopyVisibility = VisibilityHelpers.ToVisibility(InvitePageState.ShowCopyButton(code));
    }

    public string Code { get; }
    public string StatusText { get; }
    public Visibility CopyVisibility { get; }

    public string CopyTitle => copied ? InvitePageState.CopiedButtonTitle : InvitePageState.CopyButtonTitle;
    public string CopyGlyph => copied ? "\uE73E" : "\uE8C8";

    public event PropertyChangedEventHandler? PropertyChanged;

    public int MarkCopied()
    {
        Copied(true);
        return ++generation;
    }

    public void ClearCopied(int stamp)
    {
        // An older stamp is ignored, because a newer copy owns the flag.
        if (stamp == generation) Copied(false);
    }

    /// <summary>
    /// Raises change events for both bound properties, because each one is derived from `copied`.
    /// </summary>
    private void Copied(bool value)
    {
        copied = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CopyTitle)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CopyGlyph)));
    }

    /// <summary>
    /// Makes one row per code, in the same order as the input.
    /// </summary>
    public static IReadOnlyList<InviteCodeRow> All(IReadOnlyList<InviteCode> codes) =>
        [.. codes.Select(code => new InviteCodeRow(code))];
}
