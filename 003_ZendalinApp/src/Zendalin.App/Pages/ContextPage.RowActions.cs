/*
 * Handles the context page's row and toolbar actions for phrases, dictionary terms and knowledge
 * documents, plus tab switches, page load and adding a dictionary word. Edits open a modal dialog
 * and, once confirmed, send the change to the backend and re-render that section from the saved
 * result. The bulk deletes share the isBusy flag and capture the account key before awaiting, so a
 * result that arrives after suspension or an account switch is not rendered. Loading re-attaches
 * the event handlers before reloading the active view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

public partial class ContextPage : UserControl
{
    private async void OnPhraseRowEdit(object sender, RoutedEventArgs e)
    {
        // The direct casts assume the sender is a FrameworkElement whose DataContext is a
        // PhraseRow; anything else throws here.
        var row = (PhraseRow)((FrameworkElement)sender).DataContext!;
        var dialog = PhraseEditorDialog.ForEdit(row.Source, Window.GetWindow(this));
        if (dialog.ShowDialog() != true) { return; }
        var op = phrasesState.UpdateOp(row.Source, dialog.Result);
        // A null operation is reported as a duplicate name, and nothing is sent to the backend.
        if (op is null) { ShowToast(PhrasesPageState.DuplicateNameToast, true); return; }
        await ApplyPhraseMutationAsync(PhraseMutation.Create(new[] { op }), L.T("已保存。"), L.T("保存失败：")).ConfigureAwait(true);
    }

    // 删除词条：确认后用 hash-set 批量身份删除。
    private async void OnDeleteEntries(object sender, RoutedEventArgs e)
    {
        if (isBusy) { return; }
        // The selection snapshot is given the terms of the currently visible rows, not the full
        // entry list.
        var identities = dictionarySelection.Snapshot(dictionaryState.VisibleRows.Select(v => v.Term).ToList());
        if (identities.Count == 0 || !ConfirmDialog.Ask(Window.GetWindow(this), L.T("删除词条"), L.T("删除选中的 {0} 个词？", identities.Count), L.T("删除"), true)) { return; }
        isBusy = true;
        // Render immediately so the busy state shows before the confirmation work starts.
        RenderAll();
        // The key is captured before the await and compared afterwards to detect an account switch
        // in the meantime.
        var accountKey = GetAccountKey();
        try
        {
            // Ordinal matching is exact and case-sensitive, so deleting "Apple" leaves "apple" in
            // place.
            var removeSet = identities.ToHashSet(StringComparer.Ordinal);
            var entries = dictionaryState.Entries;
            var kept = entries.Where(t => !removeSet.Contains(t)).ToList();
            var saved = await services.Backend.PutDictionaryAsync(kept, default, entries, true).ConfigureAwait(true);
            // A late result is dropped here, but the finally block still clears isBusy.
            if (isSuspended || accountKey != GetAccountKey()) { return; }
            dictionarySelection.Clear();
            RenderDictionary(dictionaryState with { Entries = saved }, true);
        }
        catch (Exception ex)
        {
            if (isSuspended || accountKey != GetAccountKey()) { return; }
            ShowToast(PageErrors.Describe(ex, L.T("删除失败：")), true);
            // After a failure, the active view is reloaded so the page matches the server again.
            await ReloadActiveAsync(true).ConfigureAwait(true);
        }
        finally
        {
            isBusy = false;
            // This runs on every path, including the early returns, so the page never stays busy.
            if (!isSuspended && accountKey == GetAccountKey()) { RenderAll(); }
        }
    }

    private async void OnDocDelete(object sender, RoutedEventArgs e)
    {
        if (isBusy)
        {
            return;
        }

        var indexes = knowledgeSelection.Snapshot(KnowledgeKeys());
        if (indexes.Count == 0 || !ConfirmDialog.Ask(Window.GetWindow(this), L.T("删除文档"), L.T("删除选中的 {0} 条知识库资料？", indexes.Count) + "\n" + L.T("删除后会从服务器同步移除。"), L.T("删除"), true))
        {
            return;
        }

        var accountKey = GetAccountKey();
        isBusy = true;
        RenderAll();
        try
        {
            // Selected keys are matched against each item's Id with exact ordinal comparison.
            var idSet = indexes.ToHashSet(StringComparer.Ordinal);
            var items = knowledgeState.Items.Where(it => !idSet.Contains(it.Id)).ToList();
            await RunWithStatusAsync(async () =>
            {
                var saved = await services.Backend.PutKnowledgeAsync(items, default, indexes);
                RenderKnowledge(new KnowledgePageState(saved, services.Entitlements.KnowledgeCap), true);
            }, PageStatus.DeletedText, L.T("删除失败：")).ConfigureAwait(true);
            // The selection is cleared once the status wrapper returns.
            knowledgeSelection.Clear();
        }
        finally
        {
            isBusy = false;
            if (!isSuspended && accountKey == GetAccountKey()) { RenderAll(); }
        }
    }

    private async void OnKnowledgeRowOpen(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not KnowledgeRow row)
        {
            return;
        }

        // The row's index may be stale if the item list changed since it was rendered, so
        // out-of-range indexes are ignored.
        if (row.Index < 0 || row.Index >= knowledgeState.Items.Count)
        {
            return;
        }

        var dialog = KnowledgeDetailDialog.For(knowledgeState.Items[row.Index], Window.GetWindow(this));
        dialog.ShowDialog();
        // A delete request takes precedence over edits and removes the item by its row index.
        if (dialog.DeleteRequested)
        {
            await RemoveKnowledgeAtAsync(row.Index).ConfigureAwait(true);
            return;
        }

        // A reload is needed only when the dialog reports a refetch or an edit.
        if (!dialog.Refetched && !dialog.Edited)
        {
            return;
        }

        await ReloadActiveAsync(true).ConfigureAwait(true);
    }

    private async void OnKnowledgeTabClick(object sender, RoutedEventArgs e)
    {
        var state = GetEntitlementState();
        // Any state other than On only re-renders without changing mode, and only a locked state
        // offers the upgrade dialog.
        if (state != FeatureGate.State.On)
        {
            RenderAll();

            if (ContextTabState.KnowledgeTabLocked(state))
            {
                UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.ProFeature).ShowDialog();
            }
        }
        else
        {
            await ApplyModeAsync(ContextMode.Knowledge).ConfigureAwait(true);
        }
    }

    private async void OnDictionaryTabClick(object sender, RoutedEventArgs e)
    {
        await ApplyModeAsync(ContextMode.Dictionary).ConfigureAwait(true);
    }

    private async void OnDictionaryRowEdit(object sender, RoutedEventArgs e)
    {
        var row = (DictionaryRow)((FrameworkElement)sender).DataContext!;
        var edit = DictionaryEntryEditState.For(dictionaryState, row.Index);
        // A null edit state means the index cannot be edited, so no dialog is shown.
        if (edit is null) { return; }
        var dialog = DictionaryEntryEditDialog.For(edit, Window.GetWindow(this));
        if (dialog.ShowDialog() != true) { return; }
        if (dialog.DeleteRequested)
        {
            await RemoveDictionaryEntryAtAsync(row.Index).ConfigureAwait(true);
            return;
        }

        var entries = dialog.EntriesToSubmit;
        if (entries is null) { return; }
        await RunWithStatusAsync(async () =>
        {
            var saved = await services.Backend.PutDictionaryAsync(entries, default, dictionaryState.Entries, true);
            // The filter is replaced with FilterAfterEntryReplaced, and the view scrolls to the
            // top so the saved entry is visible.
            RenderDictionary(dictionaryState with { Entries = saved, Filter = dictionaryState.FilterAfterEntryReplaced }, true);
            ManagementHost.ScrollToTop();
        }, L.T("已保存。"), L.T("保存失败：")).ConfigureAwait(true);
    }

    private async void OnKnowledgeRowClick(object sender, RoutedEventArgs e)
    {
        // While any knowledge row is selected, a click toggles that row's selection instead of
        // opening its details.
        if (knowledgeSelection.Count > 0)
        {
            ToggleKnowledgeRow(sender, e);
            return;
        }

        if (((FrameworkElement)sender).DataContext is not KnowledgeRow row
            || row.Index < 0 || row.Index >= knowledgeState.Items.Count)
        {
            return;
        }

        var dialog = KnowledgeDetailDialog.For(knowledgeState.Items[row.Index], Window.GetWindow(this));
        dialog.ShowDialog();
        if (dialog.DeleteRequested)
        {
            await RemoveKnowledgeAtAsync(row.Index).ConfigureAwait(true);
            return;
        }

        if (!dialog.Refetched && !dialog.Edited)
        {
            return;
        }

        await ReloadActiveAsync(true).ConfigureAwait(true);
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        isSuspended = false;
        // Removing each handler before adding it keeps repeated Loaded events from attaching it
        // twice. Removing a handler that is not attached does nothing.
        services.ContextCache.Changed -= OnUserDataChanged;
        services.ContextCache.Changed += OnUserDataChanged;
        services.DictLearned -= OnDictLearned;
        services.DictLearned += OnDictLearned;
        services.Entitlements.Changed -= OnEntitlementsChanged;
        services.Entitlements.Changed += OnEntitlementsChanged;
        await ReloadActiveAsync(false).ConfigureAwait(true);
    }

    internal async Task AddDictionaryWordAsync()
    {
        // A call made while an earlier one is still pending returns at once. The finally block
        // clears the flag even if adding throws.
        if (isAddingDictionaryWord)
        {
            return;
        }

        isAddingDictionaryWord = true;
        try
        {
            // The page switches to dictionary mode first, so the new entries are added in the
            // dictionary view.
            await ApplyModeAsync(ContextMode.Dictionary).ConfigureAwait(true);
            await AddDictionaryEntriesAsync().ConfigureAwait(true);
        }
        finally
        {
            isAddingDictionaryWord = false;
        }
    }
}
