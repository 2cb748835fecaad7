/*
 * Handles the context page's item menu actions. Clipboard-item actions run only when the clipboard
 * service still reports the same account the menu was opened for and is enabled. Phrase bodies are
 * copied directly. Knowledge titles are edited in a dialog, and the page reloads when the dialog
 * returns a result. Knowledge deletion runs only after the user confirms it.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Net;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using UserControl = System.Windows.Controls.UserControl;

namespace Zendalin.App.Pages;

public partial class ContextPage : UserControl
{
    private async void DeleteClipItemAsync(CloudClipItem item, string? account)
    {
        // A menu built before an account switch still carries the old account, so the action is
        // dropped rather than applied to the new account's clipboard.
        if (services.Clipboard.Account != account || !services.Clipboard.Enabled)
            return;
        try
        {
            // A failure in either the removal or the reload lands in the catch, so a successful
            // delete followed by a failed reload still shows the error toast.
            await services.Clipboard.RemoveClipAsync(item.Id);
            await ReloadActiveAsync(false);
        }
        catch (Exception ex)
        {
            ShowToast(PageErrors.Describe(ex, L.T("加载失败：")), true);
        }
    }

    private void CopyClipItem(CloudClipItem item, string? account)
    {
        if (services.Clipboard.Account != account || !services.Clipboard.Enabled)
            return;
        try
        {
            // WPF throws ExternalException when another process holds the system clipboard open;
            // that case shows a retry toast instead of propagating.
            Clipboard.SetText(item.Text);
        }
        catch (ExternalException)
        {
            ShowToast(L.T("这次没有成功,请再试一次"), true);
        }
    }

    private void CopyPhraseBody(PhraseRow row)
    {
        try
        {
            Clipboard.SetText(row.Body);
        }
        catch (ExternalException)
        {
            ShowToast(L.T("这次没有成功,请再试一次"), true);
        }
    }

    private async void EditKnowledgeTitleAsync(KnowledgeRow row)
    {
        // row.Index is the item's position in the full Items list, not in the search-filtered
        // view, so it stays valid while a search is active.
        if (await KnowledgeTitleEditor.EditTitleAsync(knowledgeState.Items[row.Index], Window.GetWindow(this)) != null)
            await ReloadActiveAsync(true);
    }

    private void ConfirmKnowledgeDelete(KnowledgeRow row)
    {
        if (!ConfirmDialog.Ask(Window.GetWindow(this), L.T("删除文档"), L.T("删除「{0}」？", row.Title), L.T("删除"), true))
            return;
        // Fire-and-forget after the modal dialog closes; no result is awaited here.
        _ = RemoveKnowledgeAtAsync(row.Index);
    }
}
