/*
 * Shows one knowledge item in a window where the user can copy its body, open its URL, request an
 * AI summary, refetch it, edit its title or ask to delete it. Every state change goes through
 * Apply, which rebuilds all text, visibility and enabled flags from _item, the session-only
 * summary and body text, and the two busy flags. Async handlers set a busy flag, call Apply, await
 * the backend, then clear the flag and call Apply again. DeleteRequested, Refetched and Edited
 * record outcomes for whoever opened the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Zendalin.App.Controls;
using Zendalin.Core.I18n;
using Zendalin.Core.Profile;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

//! 资料详情对话框。
public partial class KnowledgeDetailDialog : Window
{
    /// <summary>
    /// Not readonly because an edit or refetch replaces it with the returned item.
    /// </summary>
    private KnowledgeItem _item;
    /// <summary>
    /// Summary produced in this session; it takes precedence over the stored one and is cleared by
    /// a refetch.
    /// </summary>
    private string? _generatedSummary;
    private string? _databaseText;
    private bool _isSummarizing;

    public bool DeleteRequested { get; private set; }
    public bool Refetched { get; private set; }
    public bool Edited { get; private set; }

    private readonly AppServices _services = AppServices.Shared;

    /// <summary>
    /// Private, so instances come from For; only fixed labels are set here, and everything that
    /// changes is left to Apply.
    /// </summary>
    private KnowledgeDetailDialog(KnowledgeItem item, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        _item = item;
        Title = item.Title;
        moreButton.ToolTip = L.T("更多");
        copyButton.Content = KnowledgeDetailState.CopyButtonTitle;
        openUrlButton.Content = KnowledgeDetailState.OpenUrlButtonTitle;
        summaryHeader.Text = KnowledgeDetailState.SummaryHeader;
        bodyHeader.Text = KnowledgeDetailState.BodyHeader;
        urlLabel.Text = "URL";
        fileLabel.Text = KnowledgeDetailState.FileFieldTitle;
        Apply();
    }

    //! 打开详情窗。
    public static KnowledgeDetailDialog For(KnowledgeItem item, Window owner) => new(item, owner);

    /// <summary>
    /// Reads state only, so it can be called after any change, any number of times.
    /// </summary>
    private void Apply()
    {
        titleText.Text = _item.Title;
        metadataText.Text = KnowledgeDetailState.Metadata(_item, ms =>
            DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd HH:mm"));

        urlText.Text = _item.Url ?? "";
        urlPanel.Visibility = VisibilityHelpers.ToVisibility(!string.IsNullOrWhiteSpace(_item.Url));

        fileNameText.Text = _item.FileName ?? "";
        filePanel.Visibility = VisibilityHelpers.ToVisibility(!string.IsNullOrWhiteSpace(_item.FileName));

        // Example: if the stored summary is "A" and nothing was generated, "A" is shown and the
        // summary button is hidden.
        var summary = _generatedSummary ?? _item.Summary;
        summaryText.Text = summary ?? "";
        summaryText.Visibility = VisibilityHelpers.ToVisibility(!string.IsNullOrWhiteSpace(summary));
        // The button appears only when there is no summary; its label says generating, retry when
        // generation is possible, or unavailable.
        summaryButton.Visibility = VisibilityHelpers.ToVisibility(string.IsNullOrWhiteSpace(summary));
        summaryButton.IsEnabled = !_isSummarizing && KnowledgeDetailState.CanGenerateSummary(_item);
        summaryButton.Content = _isSummarizing
            ? KnowledgeDetailState.SummaryGenerating
            : KnowledgeDetailState.CanGenerateSummary(_item)
                ? KnowledgeDetailState.SummaryRetry
                : KnowledgeDetailState.SummaryUnavailable;

        bodyTextBox.Text = KnowledgeDetailState.BodyText(_item, _databaseText);
        copyButton.Visibility = VisibilityHelpers.ToVisibility(KnowledgeDetailState.HasBody(_item, _databaseText));
        openUrlButton.Visibility = VisibilityHelpers.ToVisibility(KnowledgeDetailState.ShowOpenUrl(_item));

        // Blocks edit, refetch and delete while either backend call is still running.
        moreButton.IsEnabled = !_isRefetching && !_isSummarizing;
    }

    private async void GenerateSummary(object? sender, RoutedEventArgs e)
    {
        // Guards against re-entry from repeated clicks.
        if (_isSummarizing || !KnowledgeDetailState.CanGenerateSummary(_item)) return;
        _isSummarizing = true;
        Apply();
        try
        {
            // Exactly one source is sent: the URL when the server must fetch the content,
            // otherwise the extracted text.
            var needsFetch = KnowledgeDetailState.NeedsServerFetch(_item);
            _generatedSummary = await _services.Backend.SummarizeKnowledgeAsync(
                _item.Title,
                needsFetch ? null : _item.ExtractedText,
                needsFetch ? _item.Url : null);
        }
        catch
        {
            // A failure leaves no summary, so the button reappears with its retry label.
            _generatedSummary = null;
        }
        finally
        {
            _isSummarizing = false;
            Apply();
        }
    }

    private void Copy(object? sender, RoutedEventArgs e)
    {
        var body = KnowledgeDetailState.BodyText(_item, _databaseText);
        // Nothing is copied when there is no body, and clipboard errors are swallowed.
        if (!KnowledgeDetailState.HasBody(_item, _databaseText)) return;
        try { System.Windows.Clipboard.SetText(body); } catch { /* ignored */ }
    }

    private void OpenUrl(object? sender, RoutedEventArgs e)
    {
        if (!KnowledgeDetailState.ShowOpenUrl(_item)) return;
        try
        {
            // Shell execution opens the URL with the system's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_item.Url!)
            {
                UseShellExecute = true,
            });
        }
        catch { /* ignored */ }
    }

    private async void Edit()
    {
        var saved = await KnowledgeTitleEditor.EditTitleAsync(_item, this);
        // Null means no title was saved, so nothing changes.
        if (saved is null) return;
        _item = saved;
        Edited = true;
        Title = saved.Title;
        Apply();
    }

    private async void Refetch(object? sender, RoutedEventArgs e)
    {
        if (_isRefetching || !KnowledgeDetailState.ShowRefetch(_item)) return;
        _isRefetching = true;
        statusText.Text = L.T("处理中…");
        Apply();
        try
        {
            var details = await _services.Backend.RefetchKnowledgeAsync(_item.Id);
            // Set even when no details come back, since the refetch itself succeeded.
            Refetched = true;
            // The item is replaced only when the returned id matches exactly.
            if (details is not null && string.Equals(details.Id, _item.Id, StringComparison.Ordinal))
            {
                _item = details;
                // 新提取的全文 / AI 摘要要能查看、AI 总结也基于新全文 → 清掉会话临时值。
                _generatedSummary = null;
                _databaseText = null;
            }
            statusText.Text = KnowledgeDetailState.RefetchDoneText;
        }
        catch (Exception ex)
        {
            statusText.Text = KnowledgePageState.ItemActionFailureText(ex);
        }
        // Every exception is caught above, so this reset always runs.
        _isRefetching = false;
        Apply();
    }

    private void RequestDelete(object? sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Ask(this, L.T("删除文档"), L.T("删除「{0}」？", _item.Title), L.T("删除"), true)) return;
        DeleteRequested = true;
        // Setting DialogResult closes the window.
        DialogResult = true;
    }

    private bool _isRefetching;

    private void OpenMore(object? sender, RoutedEventArgs e)
    {
        // Rebuilt on each open so the items match the current state.
        var menu = new ContextMenu { PlacementTarget = moreButton };
        menu.Items.Add(ActionMenus.Item(L.T("编辑"), "\uE70F", () => Edit()));
        if (KnowledgeDetailState.ShowRefetch(_item))
            menu.Items.Add(ActionMenus.Item(KnowledgeDetailState.RefetchButtonTitle, "\uE72C", () => Refetch(this, new RoutedEventArgs()), enabled: !_isRefetching));
        menu.Items.Add(new Separator());
        menu.Items.Add(ActionMenus.Item(L.T("删除"), "\uE74D", () => RequestDelete(this, new RoutedEventArgs()), destructive: true));
        ActionMenus.Open(menu);
    }
}
