/*
 * Switches the page between its context modes, loads the data for the active mode, and applies
 * bulk phrase deletions. Each async path captures the current context key, and
 * `RefreshContextAsync` also captures a load version. After each await, results are dropped if the
 * page was unloaded, the context changed or a newer load started. `ChangeModeAsync` clears
 * per-mode selection state, persists the mode, renders and reloads. Phrase writes go through
 * `RunWithReloadAsync`, which reports success or failure and forces a reload after an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.UserData;
using Zendalin.Net;

namespace Zendalin.App.Pages;

public partial class ContextPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Knowledge mode goes through the same handler as its button click; every other mode changes
    /// directly.
    /// </summary>
    private async Task ApplyModeAsync(ContextMode mode)
    {
        if (mode == ContextMode.Knowledge)
        {
            OnKnowledgeModeClick(this, new System.Windows.RoutedEventArgs());
            return;
        }
        await ChangeModeAsync(mode);
    }

    /// <summary>
    /// `isDeletingPhrases` blocks a second run while one is in progress. Matching phrases are
    /// deleted in chunks of 200, each sent as its own mutation, so 450 selected phrases become
    /// chunks of 200, 200 and 50.
    /// </summary>
    private async void DeleteSelectedPhrases()
    {
        PhraseFilter filter = new PhraseFilter();
        if (isDeletingPhrases)
        {
            return;
        }
        // Only phrases whose ids are in the current selection scope match, compared ordinally.
        filter.selectedIds = phraseSelection.Snapshot(SelectionScope()).ToHashSet(StringComparer.Ordinal);
        List<ServerPhrase> phrases = phrasesState.Items.Where(filter.Matches).ToList();
        // Returns before touching any state if nothing matches or the user declines.
        if (phrases.Count == 0 || !ConfirmDialog.Ask(System.Windows.Window.GetWindow(this), L.T("删除"), L.T("删除选中的 {0} 条常用语？", phrases.Count) + "\n" + L.T("删除后会从服务器同步移除。"), L.T("删除"), true))
        {
            return;
        }
        string contextKey = CurrentContextKey();
        isDeletingPhrases = true;
        Render();
        try
        {
            foreach (ServerPhrase[] chunk in phrases.Chunk(200))
            {
                // Checked before each chunk, so chunks already sent stay deleted if the page
                // unloads or the context changes midway. In that case the selection is kept, while
                // the finally block still resets the flag.
                if (isUnloaded || contextKey != CurrentContextKey())
                {
                    return;
                }
                await SavePhraseMutationAsync(PhraseMutation.Create(chunk.Select(PhrasesPageState.DeleteOp).ToArray()), PageStatus.DeletedText, L.T("删除失败："));
            }
            // A failed chunk is caught inside `RunWithReloadAsync`, so the loop continues and the
            // selection is cleared afterwards.
            phraseSelection.Clear();
        }
        finally
        {
            // The flag is always reset, but the page only re-renders if it is still showing the
            // same context.
            isDeletingPhrases = false;
            if (!isUnloaded && contextKey == CurrentContextKey())
            {
                Render();
            }
        }
    }

    private async void LoadDictionaryMode()
    {
        await ChangeModeAsync(ContextMode.Dictionary);
    }

    private async Task RefreshContextAsync(bool forceRefresh)
    {
        // Incrementing the version makes any earlier refresh still in flight discard its result at
        // its next check.
        long version = ++loadVersion;
        string contextKey = CurrentContextKey();
        // Clipboard mode falls back to Phrases when the cloud clipboard feature is off for the
        // current entitlements.
        ContextMode mode = pageState.Gated(GateInputs()).Mode;
        if (mode == ContextMode.Clipboard && !FeatureGate.IsOn(FeatureGate.Feature.CloudClipboard, services.Entitlements.Current))
        {
            mode = ContextMode.Phrases;
        }
        if (mode == ContextMode.Clipboard)
        {
            try
            {
                IReadOnlyList<CloudClipItem> clips = await services.Clipboard.LoadItemsAsync();
                if (isUnloaded || version != loadVersion || contextKey != CurrentContextKey())
                {
                    return;
                }
                loadedContextKey = contextKey;
                cloudClips = clips;
                RenderCloudClips();
                cloudClipsEmptyText.Visibility = VisibilityHelpers.ToVisibility(clips.Count == 0);
            }
            catch (Exception ex)
            {
                if (!isUnloaded && version == loadVersion && contextKey == CurrentContextKey())
                {
                    ShowStatus(PageErrors.Describe(ex, L.T("加载失败：")), true);
                }
            }
            return;
        }
        // Any mode other than Dictionary or Phrases loads Knowledge.
        UserDataKind kind = mode switch
        {
            ContextMode.Dictionary => UserDataKind.Dictionary,
            ContextMode.Phrases => UserDataKind.Phrases,
            _ => UserDataKind.Knowledge,
        };
        // Cached data is shown at once and rendered again once the refresh finishes.
        RenderUserData(kind);
        try
        {
            services.UserDataSync.Request(UserDataSyncTrigger.PageRefresh);
            bool refreshed = await services.RefreshUserDataAsync(kind, forceRefresh);
            if (isUnloaded || version != loadVersion || contextKey != CurrentContextKey())
            {
                return;
            }
            // An unsuccessful refresh counts as an error only if the cache recorded one for this
            // kind; otherwise cached data is rendered.
            if (!refreshed)
            {
                Exception? error = services.ContextCache.LastError(kind);
                if (error != null)
                {
                    throw error;
                }
            }
            if (kind == UserDataKind.Knowledge)
            {
                KnowledgeItem[]? items = services.ContextCache.Read<KnowledgeItem[]>(kind);
                // Knowledge items whose ids need repair are fixed and written back to the cache
                // before the final render.
                if (items != null && KnowledgeIdRepair.AnyNeedRepair(items))
                {
                    IReadOnlyList<KnowledgeItem> repaired = await RepairKnowledgeAsync(items);
                    if (isUnloaded || version != loadVersion || contextKey != CurrentContextKey())
                    {
                        return;
                    }
                    services.ContextCache.Store<IReadOnlyList<KnowledgeItem>>(kind, repaired);
                }
            }
            RenderUserData(kind);
        }
        catch (Exception ex)
        {
            if (isUnloaded || version != loadVersion || contextKey != CurrentContextKey())
            {
                return;
            }
            ShowStatus(PageErrors.Describe(ex, L.T("加载失败：")), true);
            LogError(ex);
        }
    }

    /// <summary>
    /// Repair assigns new ids through `KnowledgeDraft.NewId` and sends the items with the replaced
    /// ids to the backend. If that upload throws, the locally repaired list is returned, so the
    /// cache still gets valid ids.
    /// </summary>
    private async Task<IReadOnlyList<KnowledgeItem>> RepairKnowledgeAsync(IReadOnlyList<KnowledgeItem> items)
    {
        if (!KnowledgeIdRepair.AnyNeedRepair(items))
        {
            return items;
        }
        (IReadOnlyList<KnowledgeItem> repairedItems, IReadOnlyList<string> replacedIds) = KnowledgeIdRepair.Repair(items, KnowledgeDraft.NewId);
        try
        {
            return await services.Backend.PutKnowledgeAsync(repairedItems, default(CancellationToken), replacedIds);
        }
        catch (Exception)
        {
            return repairedItems;
        }
    }

    private async Task ChangeModeAsync(ContextMode mode)
    {
        // `ModeState` carries the mode so its `Apply` can be passed to `Preferences.Update` to
        // persist it.
        ModeState modeState = new ModeState();
        modeState.mode = mode;
        pageState = pageState with { Mode = modeState.mode };
        // All selection, expansion, edit and filter state is cleared so nothing from the previous
        // mode carries over.
        selectedDictionaryTerms.Clear();
        selectedKnowledgeIds.Clear();
        phraseSelection.Clear();
        expandedKeys.Clear();
        selectedClipIds.Clear();
        editedEntries.Clear();
        filteredTerms.Clear();
        filteredDocs.Clear();
        services.Preferences.Update(modeState.Apply);
        Render();
        await ReloadActiveAsync(false);
    }

    /// <summary>
    /// `operationContextKey` holds this context key only while the action runs, and its earlier
    /// value is restored in finally. On failure the error is shown and logged, and active data is
    /// force-reloaded. Both the success and failure paths are skipped if the context changed
    /// meanwhile.
    /// </summary>
    private async Task RunWithReloadAsync(Func<Task> action, string message, string errorTitle)
    {
        string contextKey = CurrentContextKey();
        string savedValue = operationContextKey.Value;
        operationContextKey.Value = contextKey;
        try
        {
            try
            {
                await action();
                if (isUnloaded || contextKey != CurrentContextKey())
                {
                    return;
                }
                ShowStatus(message, false);
            }
            catch (Exception ex)
            {
                if (isUnloaded || contextKey != CurrentContextKey())
                {
                    return;
                }
                ShowStatus(PageErrors.Describe(ex, errorTitle), true);
                LogError(ex);
                await ReloadActiveAsync(true);
            }
        }
        finally
        {
            operationContextKey.Value = savedValue;
        }
    }

    private async Task SavePhraseMutationAsync(PhraseMutation mutation, string message, string errorTitle)
    {
        // Captures the mutation, the page and the context key at call time for `SaveAsync` to use.
        PhraseSaveContext saveContext = new PhraseSaveContext();
        saveContext.mutation = mutation;
        saveContext.owner = this;
        saveContext.contextKey = CurrentContextKey();
        await RunWithReloadAsync(saveContext.SaveAsync, message, errorTitle);
    }
}
