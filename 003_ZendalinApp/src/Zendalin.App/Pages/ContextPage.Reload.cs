/*
 * Loads and changes the data shown in the context page's active tab. Switching mode clears every
 * selection and search box, saves the mode to preferences, re-renders, and then reloads. A reload
 * either fetches cloud clipboard items or shows one user-data kind from the cache before
 * refreshing it from the server. Each async path records the account key (and, on reload, a
 * generation counter) first, and drops its result if the page was suspended, a newer reload
 * started, or the account changed. Phrase deletions go through RunWithStatusAsync, which shows a
 * success or error toast and force-reloads after an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.UserData;
using Zendalin.Net;
using Zendalin.Core.Preferences;

namespace Zendalin.App.Pages;

public partial class ContextPage
{
    private async void OnDeletePhrasesClick(object sender, RoutedEventArgs e)
    {
        if (this.isBusy)
        {
            return;
        }
        // Only selected ids that still appear among the current phrase keys are kept, so
        // selections for phrases no longer listed are ignored; ordinal comparison matches ids
        // exactly.
        var allowedIds = new HashSet<string>(this.phraseSelection.Snapshot(this.PhraseKeys()), StringComparer.Ordinal);
        var selected = this.phrasesState.Items.Where((ServerPhrase phrase) => allowedIds.Contains(phrase.Id)).ToList();
        if (selected.Count == 0 || !ConfirmDialog.Ask(Window.GetWindow(this), L.T("删除"), L.T("删除选中的 {0} 条常用语？", selected.Count) + "\n" + L.T("删除后会从服务器同步移除。"), L.T("删除"), destructive: true))
        {
            return;
        }
        // Captured before the first await so each chunk and the final render can tell whether the
        // account switched mid-deletion.
        var activeKey = this.GetAccountKey();
        this.isBusy = true;
        this.RenderAll();
        try
        {
            // Deletes are sent in batches of at most PhraseMutation.MaxOps; if that were 50, 120
            // selected phrases would go out as 50, 50 and 20.
            foreach (var chunk in selected.Chunk(PhraseMutation.MaxOps))
            {
                if (this.isSuspended || activeKey != this.GetAccountKey())
                {
                    // Returning here skips clearing the selection, but the finally block still
                    // releases isBusy.
                    return;
                }
                await this.ApplyPhraseMutationAsync(PhraseMutation.Create(chunk.Select(PhrasesPageState.DeleteOp).ToArray()), PageStatus.DeletedText, L.T("删除失败："));
            }
            // A failing chunk is caught and reported inside RunWithStatusAsync, so later chunks
            // are still sent and this line is still reached.
            this.phraseSelection.Clear();
        }
        finally
        {
            this.isBusy = false;
            // Renders again only if the page is still active for the same account; otherwise
            // another load owns the display.
            if (!this.isSuspended && activeKey == this.GetAccountKey())
            {
                this.RenderAll();
            }
        }
    }

    internal async Task SetModeAsync(ContextMode mode)
    {
        // Knowledge mode goes through the knowledge tab click handler instead of ApplyModeAsync.
        if (mode == ContextMode.Knowledge)
        {
            this.OnKnowledgeTabClick(this, new RoutedEventArgs());
            return;
        }
        await this.ApplyModeAsync(mode);
    }

    private async void OnDictionaryModeClick(object sender, RoutedEventArgs e)
    {
        await this.ApplyModeAsync(ContextMode.Dictionary);
    }

    internal Task ReloadAsync() => this.ReloadActiveAsync(false);

    public async Task ReloadActiveAsync(bool force)
    {
        // Incrementing the generation makes any earlier reload that is still awaiting see a
        // mismatch and discard its result.
        long revision = ++this.generation;
        string contextKey = this.GetAccountKey();
        // The persisted mode is first narrowed by entitlement state, then clipboard falls back to
        // dictionary when clipboard sync is not enabled.
        ContextMode mode = this.persistedTabState.Gated(this.GetEntitlementState()).Mode;
        if (mode == ContextMode.Clipboard && !FeatureGate.IsOn(FeatureGate.Feature.ClipboardSync, this.services.Entitlements.Current))
        {
            mode = ContextMode.Dictionary;
        }
        if (mode == ContextMode.Clipboard)
        {
            try
            {
                IReadOnlyList<CloudClipItem> items = await this.services.Clipboard.FetchClipItemsAsync();
                if (this.isSuspended || revision != this.generation || contextKey != this.GetAccountKey())
                {
                    return;
                }
                // Records which account the stored clipboard items belong to.
                this.clipboardAccountKey = contextKey;
                this.clipItems = items;
                this.RenderClipboard();
                this.ClipboardEmptyState.Visibility = VisibilityHelpers.ToVisibility(items.Count == 0);
            }
            catch (Exception ex)
            {
                if (!this.isSuspended && revision == this.generation && contextKey == this.GetAccountKey())
                {
                    this.ShowToast(PageErrors.Describe(ex, L.T("加载失败：")), true);
                }
            }
            return;
        }
        // Any mode other than Dictionary or Phrases, Knowledge included, maps to the knowledge
        // data kind.
        UserDataKind kind = mode switch
        {
            ContextMode.Dictionary => UserDataKind.Dictionary,
            ContextMode.Phrases => UserDataKind.Phrases,
            _ => UserDataKind.Knowledge
        };
        // Shows cached data at once so the tab is not blank while the server refresh runs; it is
        // redrawn again after the refresh.
        this.RefreshFromCache(kind);
        try
        {
            this.services.UserDataSync.Request(UserDataSyncTrigger.Activated);
            bool refreshed = await this.services.RefreshUserDataAsync(kind, force);
            if (this.isSuspended || revision != this.generation || contextKey != this.GetAccountKey())
            {
                return;
            }
            // A refresh that reports false with no recorded error is not treated as a failure, and
            // the cached view is simply redrawn.
            if (!refreshed)
            {
                Exception error = this.services.ContextCache.LastError(kind);
                if (error != null)
                {
                    // Rethrowing sends the cache's stored error through the same toast and gate
                    // handling as a thrown refresh failure.
                    throw error;
                }
            }
            if (kind == UserDataKind.Knowledge)
            {
                KnowledgeItem[] cached = this.services.ContextCache.Read<KnowledgeItem[]>(kind);
                // Knowledge items with ids that need repair are fixed and written back to the
                // cache before the final render.
                if (cached != null && KnowledgeIdRepair.AnyNeedRepair(cached))
                {
                    IReadOnlyList<KnowledgeItem> repaired = await this.RepairKnowledgeIdsAsync(cached);
                    if (this.isSuspended || revision != this.generation || contextKey != this.GetAccountKey())
                    {
                        return;
                    }
                    this.services.ContextCache.Store<IReadOnlyList<KnowledgeItem>>(kind, repaired);
                }
            }
            this.RefreshFromCache(kind);
        }
        catch (Exception ex)
        {
            if (this.isSuspended || revision != this.generation || contextKey != this.GetAccountKey())
            {
                return;
            }
            this.ShowToast(PageErrors.Describe(ex, L.T("加载失败：")), true);
            this.HandleGateRejection(ex);
        }
    }

    private async Task<IReadOnlyList<KnowledgeItem>> RepairKnowledgeIdsAsync(IReadOnlyList<KnowledgeItem> items)
    {
        if (!KnowledgeIdRepair.AnyNeedRepair(items))
        {
            return items;
        }
        // Repair returns the corrected items together with the ids it replaced, creating new ids
        // with KnowledgeDraft.NewId.
        var (repairedItems, repairedIds) = KnowledgeIdRepair.Repair(items, KnowledgeDraft.NewId);
        try
        {
            return await this.services.Backend.PutKnowledgeAsync(repairedItems, default(CancellationToken), repairedIds);
        }
        catch (Exception)
        {
            // If uploading the repaired list fails, the locally repaired items are still returned
            // so the cache holds usable ids.
            return repairedItems;
        }
    }

    private async Task ApplyModeAsync(ContextMode mode)
    {
        // The record copy changes only the mode and keeps the other tab state.
        this.persistedTabState = this.persistedTabState with {Mode = mode};
        this.dictionarySelection.Clear();
        this.clipboardSelection.Clear();
        this.phraseSelection.Clear();
        this.knowledgeSelection.Clear();
        this.DictionarySearchBox.Clear();
        this.ClipboardSearchBox.Clear();
        this.PhraseSearchBox.Clear();
        this.KnowledgeSearchBox.Clear();
        // Stores the chosen mode in preferences in its persisted form.
        this.services.Preferences.Update((PreferenceSnapshot snapshot) => snapshot.With("zendalin.context.selectedMode", ContextTabState.ToPersisted(mode)));
        this.RenderAll();
        await this.ReloadActiveAsync(false);
    }

    private async Task RunWithStatusAsync(Func<Task> action, string statusText, string errorTitle = null)
    {
        var contextKey = this.GetAccountKey();
        // The previous value is saved and restored in finally, so the account key is only
        // overridden for the duration of this action.
        string previousValue = this.asyncAccountKey.Value;
        this.asyncAccountKey.Value = contextKey;
        try
        {
            try
            {
                await action();
                if (!this.isSuspended && contextKey == this.GetAccountKey())
                {
                    this.ShowToast(statusText, false);
                }
            }
            catch (Exception ex)
            {
                if (!this.isSuspended && contextKey == this.GetAccountKey())
                {
                    this.ShowToast(PageErrors.Describe(ex, errorTitle), true);
                    this.HandleGateRejection(ex);
                    // After a failure, the active tab is force-reloaded from the server so the
                    // page reflects server state and not a partly applied change.
                    await this.ReloadActiveAsync(true);
                }
            }
        }
        finally
        {
            this.asyncAccountKey.Value = previousValue;
        }
    }

    private async Task ApplyPhraseMutationAsync(PhraseMutation mutation, string title, string message)
    {
        var scope = this.GetAccountKey();
        // The title argument becomes the success toast text, and the message argument becomes the
        // error prefix.
        await this.RunWithStatusAsync(async () =>
        {
            // Skips the request if the account changed between scheduling the action and running
            // it.
            if (scope == this.GetAccountKey())
            {
                PhraseList result = await mutation.SendAsync(this.services.Backend.MutatePhrasesAsync);
                this.RenderPhrases(result, scope, true);
            }
        }, title, message);
    }
}
