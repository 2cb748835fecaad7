/*
 * Add and delete handlers for ContextPage's dictionary, knowledge, phrase and clipboard views.
 * Dictionary and knowledge edits build the next list locally and send it to the backend inside
 * RunWithStatusAsync with success and failure texts, then render the list the backend returns, not
 * the local copy. Phrase edits go through ApplyPhraseMutationAsync as one operation. Cap and
 * feature checks come first and open UpgradeDialog instead of saving. Clipboard deletion uses the
 * isBusy flag and the captured account key so that a change during the awaits stops the work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

public partial class ContextPage
{
    /// <summary>
    /// 保存按钮：专有名词模式下添加词条，背景知识模式下添加知识条目。
    /// </summary>
    private async void OnAddClickAsync(object sender, RoutedEventArgs e)
    {
        // Any other mode falls through and does nothing.
        if (this.tabState.Mode == ContextMode.Dictionary)
        {
            await this.AddDictionaryEntriesAsync();
        }
        else if (this.tabState.Mode == ContextMode.Phrases)
        {
            await this.AddPhraseAsync();
        }
    }

    /// <summary>
    /// 添加专有名词条目：打开编辑弹窗，确认后把条目并入词库再保存，
    /// 按添加的数量给出提示。
    /// </summary>
    private async Task AddDictionaryEntriesAsync()
    {
        DictionaryEntryDialog dialog = DictionaryEntryDialog.ForCreate(Window.GetWindow(this));
        // A cancelled or closed dialog (false or null) returns before any state change or status
        // text.
        if (dialog.ShowDialog() != true) return;
        (DictionaryPageState next, int added) = this.dictionaryState.WithEntriesAdded(dialog.SaveValue);
        // The message follows the count: with added = 3 it reads "已添加 3 个。"; with 1 or 0 it reads
        // the plain "已添加。".
        await this.RunWithStatusAsync(
            async () =>
            {
                // The merged list is sent with the entries as they stood before the add. The page
                // state is rebuilt from the backend's returned entries.
                DictionaryPageState state = this.dictionaryState with { Entries = await this.services.Backend.PutDictionaryAsync(next.Entries, baseTerms: this.dictionaryState.Entries) };
                // Only when something new was added does the filter switch to Manual and the list
                // scroll to the top.
                if (added > 0)
                    state = state with { Filter = DictionaryFilter.Manual };
                this.RenderDictionary(state, true);
                if (added > 0)
                    this.ManagementHost.ScrollToTop();
            },
            added > 1 ? L.T("已添加 {0} 个。", added) : L.T("已添加。"), L.T("添加失败："));
    }

    /// <summary>
    /// 添加背景知识条目：按档位上限并入知识库；上限已满时弹升级弹窗，否则保存。
    /// </summary>
    private async Task AddKnowledgeItemAsync(KnowledgeItem item)
    {
        KnowledgeCapPolicy cap = this.services.Entitlements.KnowledgeCap;
        var next = KnowledgePageState.WithItemAdded(this.knowledgeState.Items, item, cap);
        // Reaching the cap is detected by WithItemAdded returning the same list instance.
        // Reference equality is the test here, not a comparison of contents.
        if (ReferenceEquals(next, this.knowledgeState.Items))
        {
            UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.KnowledgeCap).ShowDialog();
            return;
        }
        // The rejection is only recorded inside the lambda. Its toast is shown after
        // RunWithStatusAsync returns, so it follows the success status.
        string? rejected = null;
        await this.RunWithStatusAsync(
            async () =>
            {
                IReadOnlyList<KnowledgeItem> result = await this.services.Backend.PutKnowledgeAsync(next);
                this.RenderKnowledge(new KnowledgePageState(result, cap), true);
                // The saved list can come back without the new item. WasAccepted looks the item up
                // by its Id.
                if (!KnowledgeDraft.WasAccepted(result, item.Id))
                    rejected = KnowledgeDraft.RejectedMessage;
            },
            L.T("已添加。"), L.T("保存失败："));
        if (rejected is not null)
            this.ShowToast(rejected, true);
    }

    /// <summary>
    /// 添加专用词条目：上限用完时弹升级弹窗；否则打开短语编辑弹窗，
    /// 重名时提示，其余作为一次短语变更提交。
    /// </summary>
    private async Task AddPhraseAsync()
    {
        // The cap is checked before the editor opens, so at the cap no editor is shown.
        if (!this.phrasesState.CanAddMore(this.services.Entitlements.PhraseCap))
        {
            UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.PhraseCap).ShowDialog();
            return;
        }
        PhraseEditorDialog dialog = PhraseEditorDialog.ForCreate(Window.GetWindow(this));
        if (dialog.ShowDialog() != true) return;
        // A null operation means the name already exists. Nothing is sent to the backend.
        PhraseOp? op = this.phrasesState.AddOp(dialog.Result);
        if (op is null)
        {
            this.ShowToast(PhrasesPageState.DuplicateNameToast, true);
            return;
        }
        await this.ApplyPhraseMutationAsync(
            PhraseMutation.Create(new[] { op }), L.T("已添加。"), L.T("添加失败："));
    }

    /// <summary>
    /// 删除选中的剪贴板记录：确认后逐条删除，期间账号或开关变化就停下；
    /// 全部完成后清空选中并重新读取。
    /// </summary>
    private async void OnDeleteClipsClick(object sender, RoutedEventArgs e)
    {
        // The isBusy flag blocks a second delete run while one is in progress.
        if (this.isBusy || this.tabState.Mode != ContextMode.Clipboard || !this.services.Clipboard.Enabled) return;
        string? account = this.clipboardAccountKey;
        // A null key means no clipboard account is loaded. A mismatch means the shown list belongs
        // to another account.
        if (account is null || account != this.GetAccountKey()) return;
        // The selection is fixed before the confirmation, and this list is what gets deleted.
        IReadOnlyList<string> ids = this.clipboardSelection.Snapshot(this.ClipboardKeys());
        if (ids.Count == 0) return;
        bool ok = ConfirmDialog.Ask(
            Window.GetWindow(this),
            L.T("删除"),
            L.T("删除选中的 {0} 条剪贴板记录？", ids.Count),
            L.T("删除"),
            destructive: true);
        if (!ok) return;
        // The flag is set and the view redrawn before the first await, so the busy state shows
        // during the deletes.
        this.isBusy = true;
        this.RenderClipboard();
        try
        {
            foreach (string id in ids)
            {
                // These checks run before each removal. If the page is suspended, the account
                // changes or sync is turned off, the loop returns. Clips already removed stay
                // removed, and the selection clear and reload are skipped, but finally still runs.
                if (this.isSuspended
                    || this.services.Clipboard.Account != account
                    || !this.services.Clipboard.Enabled)
                    return;
                await this.services.Clipboard.RemoveClipAsync(id);
            }
            this.clipboardSelection.Clear();
            await this.ReloadActiveAsync(false);
        }
        catch (Exception ex)
        {
            // A failure is only reported while the page is active for the same account.
            if (!this.isSuspended && account == this.GetAccountKey())
                this.ShowToast(PageErrors.Describe(ex, L.T("删除失败：")), true);
        }
        finally
        {
            // The busy flag is cleared on every exit path, including the early return inside the
            // loop.
            this.isBusy = false;
            if (!this.isSuspended && account == this.GetAccountKey())
                this.RenderClipboard();
        }
    }

    /// <summary>
    /// 切到剪贴板模式：功能不可用时重绘页面，需要升级时弹升级弹窗。
    /// </summary>
    private async void EnsureClipboardMode()
    {
        FeatureGate.State gate = FeatureGate.StateOf(
            FeatureGate.Feature.ClipboardSync, this.services.Entitlements.Current);
        // Every state other than On redraws the page, and only Locked also offers an upgrade.
        if (gate != FeatureGate.State.On)
        {
            this.RenderAll();
            if (gate == FeatureGate.State.Locked)
                UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.ProFeature).ShowDialog();
            return;
        }
        await this.ApplyModeAsync(ContextMode.Clipboard);
    }

    /// <summary>
    /// Builds the list without the entry at index, saves it against the current entries as base,
    /// and renders the backend's result.
    /// </summary>
    private async Task RemoveDictionaryEntryAtAsync(int index)
    {
        DictionaryPageState next = this.dictionaryState.WithEntryRemovedAt(index);
        await this.RunWithStatusAsync(
            async () =>
            {
                IReadOnlyList<string> result = await this.services.Backend.PutDictionaryAsync(next.Entries, baseTerms: this.dictionaryState.Entries);
                this.RenderDictionary(this.dictionaryState with { Entries = result }, true);
            },
            PageStatus.DeletedText, L.T("删除失败："));
    }

    private async void OnDictionaryRowDeleteClick(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is expected to be the row, and the cast throws
        // otherwise.
        DictionaryRow row = (DictionaryRow)((FrameworkElement)sender).DataContext;
        await this.RemoveDictionaryEntryAtAsync(row.Index);
    }

    private async Task RemoveKnowledgeAtAsync(int index)
    {
        // An out-of-range index returns without saving or showing any status.
        if (index < 0 || index >= this.knowledgeState.Items.Count) return;
        var next = KnowledgePageState.WithItemRemovedAt(this.knowledgeState.Items, index);
        // The Id is read from the current list before any await. deletedIds then names the item
        // that was removed.
        string id = this.knowledgeState.Items[index].Id;
        await this.RunWithStatusAsync(
            async () =>
            {
                IReadOnlyList<KnowledgeItem> result = await this.services.Backend.PutKnowledgeAsync(next, deletedIds: new[] { id });
                this.RenderKnowledge(new KnowledgePageState(result, this.services.Entitlements.KnowledgeCap), true);
            },
            PageStatus.DeletedText, L.T("删除失败："));
    }

    private async void OnKnowledgeRowDeleteClick(object sender, RoutedEventArgs e)
    {
        KnowledgeRow row = (KnowledgeRow)((FrameworkElement)sender).DataContext;
        await this.RemoveKnowledgeAtAsync(row.Index);
    }

    private async void OnPhraseRowDeleteClick(object sender, RoutedEventArgs e)
    {
        // Builds a single delete operation from the row's source phrase, with no confirmation
        // step.
        PhraseOp op = PhrasesPageState.DeleteOp(((PhraseRow)((FrameworkElement)sender).DataContext).Source);
        await this.ApplyPhraseMutationAsync(
            PhraseMutation.Create(new[] { op }), PageStatus.DeletedText, L.T("删除失败："));
    }
}
