/*
 * Handles row actions on the context page: bulk deletion of selected dictionary terms and
 * knowledge items, editing single dictionary entries and phrases, opening knowledge details,
 * switching modes, and loading the page. Both bulk deletes use the _mutating flag to reject a
 * second delete while one is in progress. They also record CurrentSnapshotKey before awaiting, so
 * a result is applied only if the page is still loaded and showing the same snapshot. Edits go
 * through modal dialogs and then to RunMutationAsync or a delete helper, and detail dialogs
 * trigger ReloadActiveAsync when the item changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

public partial class ContextPage
{
    private async void DeleteSelectedTerms_Click(object sender, RoutedEventArgs e)
    {
        // Async void handlers return at their first await, so the button can fire again
        // mid-delete; this flag turns the repeat click into a no-op.
        if (_mutating)
        {
            return;
        }
        // Snapshot is given the terms of the rows currently visible, taken from each row's first
        // tuple element.
        IReadOnlyList<string> terms = _dictionarySelection.Snapshot(_dictionaryState.VisibleRows.Select(row => row.Item1).ToList());
        // An empty selection or a cancelled confirmation leaves all state untouched.
        if (terms.Count == 0 || !ConfirmDialog.Ask(Window.GetWindow(this), Zendalin.Core.I18n.L.T("删除词条"), Zendalin.Core.I18n.L.T("删除选中的 {0} 个词？", terms.Count), Zendalin.Core.I18n.L.T("删除"), destructive: true))
        {
            return;
        }
        // The flag is set before RefreshView so the redraw sees the delete as in progress.
        _mutating = true;
        RefreshView();
        // Taken before any await; if the key differs afterwards, the page moved to other data and
        // the result is dropped instead of being applied there.
        string snapshotKey = CurrentSnapshotKey();
        try
        {
            try
            {
                // Matching is ordinal, so exact and case-sensitive: entries [a, B, c] with
                // selection [B] leave [a, c], and every duplicate of a selected term is removed.
                HashSet<string> selectedTerms = terms.ToHashSet(StringComparer.Ordinal);
                IReadOnlyList<string> entries = _dictionaryState.Entries;
                List<string> survivors = entries.Where(x => !selectedTerms.Contains(x)).ToList();
                // The prior entries are passed along with the survivors, and the list the backend
                // returns is what gets applied, not the local survivors list.
                IReadOnlyList<string> saved = await _app.Backend.PutDictionaryAsync(survivors, default, entries, true);
                if (_unloaded || snapshotKey != CurrentSnapshotKey())
                {
                    return;
                }
                // The selection is cleared only on success, so a failed delete keeps it for a
                // retry.
                _dictionarySelection.Clear();
                ApplyDictionaryState(_dictionaryState with { Entries = saved }, true);
            }
            catch (Exception ex)
            {
                if (_unloaded || snapshotKey != CurrentSnapshotKey())
                {
                    return;
                }
                ShowToast(PageErrors.Describe(ex, Zendalin.Core.I18n.L.T("删除失败：")), true);
                // After a failure the list is fetched again so the view matches the server.
                await ReloadActiveAsync(refetch: true);
            }
        }
        finally
        {
            // Runs on every path, including the early returns, but redraws only if the page still
            // shows the same snapshot.
            _mutating = false;
            if (!_unloaded && snapshotKey == CurrentSnapshotKey())
            {
                RefreshView();
            }
        }
    }

    private async void SwitchToDefaultMode_Click(object sender, RoutedEventArgs e)
    {
        await SwitchModeAsync(ContextMode.Profiles);
    }

    private async void EditDictionaryEntry_Click(object sender, RoutedEventArgs e)
    {
        DictionaryRow dictionaryRow = (DictionaryRow)((FrameworkElement)sender).DataContext;
        DictionaryEntryEditState editState = DictionaryEntryEditState.For(_dictionaryState, dictionaryRow.Index);
        // A null edit state ends the click without opening a dialog.
        if (editState == null)
        {
            return;
        }
        DictionaryEntryEditDialog editDialog = DictionaryEntryEditDialog.For(editState, Window.GetWindow(this));
        if (editDialog.ShowDialog() != true)
        {
            return;
        }
        // The dialog can close with a delete request instead of a save, and that request is
        // handled by the single-entry delete.
        if (editDialog.DeleteRequested)
        {
            await DeleteDictionaryEntryAsync(dictionaryRow.Index);
            return;
        }
        var entriesToSubmit = editDialog.EntriesToSubmit;
        // A null submission means there is nothing to save.
        if (entriesToSubmit == null)
        {
            return;
        }
        await RunMutationAsync(() => _app.Backend.PutDictionaryAsync(entriesToSubmit), Zendalin.Core.I18n.L.T("已保存。"), Zendalin.Core.I18n.L.T("保存失败："));
    }

    private async void EditPhrase_Click(object sender, RoutedEventArgs e)
    {
        PhraseRow phraseRow = (PhraseRow)((FrameworkElement)sender).DataContext;
        PhraseEditorDialog phraseEditorDialog = PhraseEditorDialog.ForEdit(phraseRow.Source, Window.GetWindow(this));
        if (phraseEditorDialog.ShowDialog() == true)
        {
            Zendalin.Core.Profile.PhraseOp phraseOp = _phrasesState.UpdateOp(phraseRow.Source, phraseEditorDialog.Result);
            // A null op is reported as a duplicate name, and nothing is sent.
            if (phraseOp == null)
            {
                ShowToast(Zendalin.Core.Pages.PhrasesPageState.DuplicateNameToast, true);
            }
            else
            {
                await RunMutationAsync(Zendalin.Core.Profile.PhraseMutation.Create(phraseOp), Zendalin.Core.I18n.L.T("已保存。"), Zendalin.Core.I18n.L.T("保存失败："));
            }
        }
    }

    private async void DeleteSelectedKnowledge_Click(object sender, RoutedEventArgs e)
    {
        if (_mutating)
        {
            return;
        }
        IReadOnlyList<string> selectedKeys = _knowledgeSelection.Snapshot(VisibleKnowledgeIds());
        if (selectedKeys.Count == 0 || !ConfirmDialog.Ask(Window.GetWindow(this), Zendalin.Core.I18n.L.T("删除文档"), Zendalin.Core.I18n.L.T("删除选中的 {0} 条知识库资料？", selectedKeys.Count) + "\n" + Zendalin.Core.I18n.L.T("删除后会从服务器同步移除。"), Zendalin.Core.I18n.L.T("删除"), destructive: true))
        {
            return;
        }
        // Unlike the dictionary delete, the key is taken before the flag is set; both paths still
        // compare it again in finally.
        string snapshotKey = CurrentSnapshotKey();
        _mutating = true;
        RefreshView();
        try
        {
            HashSet<string> ids = selectedKeys.ToHashSet(StringComparer.Ordinal);
            List<KnowledgeItem> survivors = _knowledgeState.Items.Where((KnowledgeItem x) => !ids.Contains(x.Id)).ToList();
            await RunMutationAsync(() => _app.Backend.PutKnowledgeAsync(survivors), Zendalin.Core.Pages.PageStatus.DeletedText, Zendalin.Core.I18n.L.T("删除失败："));
            // Cleared once RunMutationAsync returns.
            _knowledgeSelection.Clear();
        }
        finally
        {
            _mutating = false;
            if (!_unloaded && snapshotKey == CurrentSnapshotKey())
            {
                RefreshView();
            }
        }
    }

    private async void KnowledgeRow_Click(object sender, RoutedEventArgs e)
    {
        // While any knowledge item is selected, clicking a row toggles its selection instead of
        // opening details.
        if (_knowledgeSelection.Count > 0)
        {
            ToggleKnowledgeSelection(sender, e);
            return;
        }
        // The bounds check skips rows whose index no longer fits the current item list.
        if (((FrameworkElement)sender).DataContext is KnowledgeRow knowledgeRow && knowledgeRow.Index >= 0 && knowledgeRow.Index < _knowledgeState.Items.Count)
        {
            KnowledgeDetailDialog knowledgeDetailDialog = KnowledgeDetailDialog.For(_knowledgeState.Items[knowledgeRow.Index], Window.GetWindow(this));
            knowledgeDetailDialog.ShowDialog();
            if (knowledgeDetailDialog.DeleteRequested)
            {
                await DeleteKnowledgeItemAsync(knowledgeRow.Index);
            }
            else if (knowledgeDetailDialog.Refetched || knowledgeDetailDialog.Edited)
            {
                // A refetch or edit inside the dialog only needs a local reload, not a server
                // refetch.
                await ReloadActiveAsync(refetch: false);
            }
        }
    }

    private async void OpenKnowledgeTab_Click(object sender, RoutedEventArgs e)
    {
        FeatureGate.State gateState = KnowledgeGateState();
        if (gateState != FeatureGate.State.Allowed)
        {
            // The view is refreshed whenever access is not allowed, but the upgrade dialog opens
            // only when the gate state counts as locked.
            RefreshView();
            if (ContextTabState.KnowledgeTabLocked(gateState))
            {
                UpgradeDialog.For((string)null, Window.GetWindow(this), UpgradeReason.Knowledge).ShowDialog();
            }
            return;
        }
        await SwitchModeAsync(ContextMode.Knowledge);
    }

    private async void KnowledgeDetail_Click(object sender, RoutedEventArgs e)
    {
        // Same as a row click but ignores any active selection.
        if (((FrameworkElement)sender).DataContext is KnowledgeRow knowledgeRow && knowledgeRow.Index >= 0 && knowledgeRow.Index < _knowledgeState.Items.Count)
        {
            KnowledgeDetailDialog knowledgeDetailDialog = KnowledgeDetailDialog.For(_knowledgeState.Items[knowledgeRow.Index], Window.GetWindow(this));
            knowledgeDetailDialog.ShowDialog();
            if (knowledgeDetailDialog.DeleteRequested)
            {
                await DeleteKnowledgeItemAsync(knowledgeRow.Index);
            }
            else if (knowledgeDetailDialog.Refetched || knowledgeDetailDialog.Edited)
            {
                await ReloadActiveAsync(refetch: false);
            }
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _unloaded = false;
        // Removing before adding keeps exactly one subscription even when Loaded fires more than
        // once.
        _app.ContextCache.Changed -= OnContextCacheChanged;
        _app.ContextCache.Changed += OnContextCacheChanged;
        _app.DictLearned -= OnDictLearned;
        _app.DictLearned += OnDictLearned;
        _app.Entitlements.Changed -= OnEntitlementsChanged;
        _app.Entitlements.Changed += OnEntitlementsChanged;
        await ReloadActiveAsync(refetch: false);
    }

    private async Task LoadPageAsync()
    {
        // A call made during a load returns at once instead of waiting for that load to finish.
        if (_loading)
        {
            return;
        }
        _loading = true;
        try
        {
            // The mode is reset to Profiles before the context data is loaded.
            await SwitchModeAsync(ContextMode.Profiles);
            await LoadContextAsync();
        }
        finally
        {
            _loading = false;
        }
    }
}
