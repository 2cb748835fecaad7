using App.CloudClipboard;
using Zendalin.App.Windows;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Preferences;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using UserControl = System.Windows.Controls.UserControl;

namespace Zendalin.App.Pages;

public partial class ContextPage : UserControl
{
    private sealed partial class ClipboardRowActions
    {
        internal async void CopyItemAsync()
        {
            if (Page.services.Clipboard.Account != Account || !Page.services.Clipboard.Enabled)
                return;
            try
            {
                await Page.services.Clipboard.A(Item.Id);
                await Page.ReloadActiveAsync(false);
            }
            catch (Exception ex)
            {
                Page.ShowToast(PageErrors.Describe(ex, Localizer.T("加载失败：")), true);
            }
        }
    }

    private sealed class ModePersistence
    {
        public ContextMode Mode;

        internal PreferenceSnapshot ToPreference(PreferenceSnapshot snapshot) =>
            snapshot.With("zendalin.context.selectedMode", ContextTabState.ToPersisted(Mode));
    }

    private sealed class InvokeAction
    {
        public Action Callback;

        internal void HandleClick(object sender, RoutedEventArgs e) => Callback();
    }

    private sealed class AddKnowledgeClosure
    {
        public ContextPage Page;
        public IReadOnlyList<KnowledgeItem> Items;
        public KnowledgeCapPolicy CapPolicy;
        public KnowledgeItem Item;
        public string Message;

        internal async Task SaveKnowledgeAsync()
        {
            IReadOnlyList<KnowledgeItem> result = await Page.services.Backend.PutKnowledgeAsync(Items);
            Page.RenderKnowledge(new KnowledgePageState(result, CapPolicy), true);
            if (!KnowledgeDraft.WasAccepted(result, Item.Id))
                Message = KnowledgeDraft.RejectedMessage;
        }
    }

    private sealed class AddEntryClosure
    {
        public ContextPage Page;
        public DictionaryPageState PageState;
        public int ResetScroll;

        internal async Task ApplyDictionaryFilterAsync()
        {
            DictionaryPageState pageState = Page.dictionaryState with { };
            pageState.Entries = await Page.services.Backend.PutDictionaryAsync(PageState.Entries, targetEntries: Page.dictionaryState.Entries);
            if (ResetScroll > 0)
                pageState = pageState with { Filter = DictionaryFilter.Querying };
            Page.RenderDictionary(pageState, true);
            if (ResetScroll > 0)
                Page.ManagementHost.ScrollToTop();
        }
    }

    private sealed class PhraseMutationContext
    {
        public PhraseMutation Mutation;
        public ContextPage Page;
        public string Scope;

        internal async Task ApplyPhraseMutationAsync()
        {
            PhraseList result = await Mutation.SendAsync(new Func<string, IReadOnlyList<PhraseOp>, CancellationToken, Task<PhraseList>>(Page.services.Backend.PostPhraseMutationsAsync));
            Page.RenderPhrases(result, Scope, true);
        }
    }

    private sealed class DictionaryEntriesContext
    {
        public ContextPage Page;
        public IReadOnlyList<string> Entries;

        internal async Task ReplaceDictionaryEntriesAsync()
        {
            IReadOnlyList<string> result = await Page.services.Backend.PutDictionaryAsync(Entries, targetEntries: Page.dictionaryState.Entries);
            Page.RenderDictionary(Page.dictionaryState with
            {
                Entries = result,
                Filter = Page.dictionaryState.FilterAfterEntryReplaced
            }, true);
            Page.ManagementHost.ScrollToTop();
        }
    }

    private sealed class DeleteEntryClosure
    {
        public ContextPage Page;
        public DictionaryPageState PageState;

        internal async Task SaveDictionaryAsync()
        {
            IReadOnlyList<string> result = await Page.services.Backend.PutDictionaryAsync(PageState.Entries, targetEntries: Page.dictionaryState.Entries);
            Page.RenderDictionary(Page.dictionaryState with { Entries = result }, true);
        }
    }

    private sealed class KnowledgeIdMatcher
    {
        public KnowledgeRow Row;

        internal bool MatchesId(KnowledgeItem item) => string.Equals(item.Id, Row.Id, StringComparison.Ordinal);
    }

    private sealed class DeleteKnowledgeClosure
    {
        public ContextPage Page;
        public IReadOnlyList<KnowledgeItem> Items;
        public string Id;

        internal async Task SaveKnowledgeWithCapAsync()
        {
            IReadOnlyList<KnowledgeItem> result = await Page.services.Backend.PutKnowledgeAsync(Items, targetIds: new string[] { Id });
            Page.RenderKnowledge(new KnowledgePageState(result, Page.services.Entitlements.KnowledgeCap), true);
        }
    }

    private sealed class DictionaryTermFilter
    {
        public HashSet<string> Excluded;

        internal bool IsNotInSet(string term) => !Excluded.Contains(term);
    }

    private sealed class DictionaryRowActions
    {
        public ContextPage Page;
        public FrameworkElement Anchor;
        public DictionaryRow Row;

        internal void OnEditClicked()
        {
            Page.OnDictionaryActionClickAsync(Anchor, new RoutedEventArgs());
        }

        internal void ToggleSelection()
        {
            Page.dictionarySelection.Toggle(Row.Text, Page.dictionaryState.VisibleRows.Select(row => row.Item1).ToList());
            Page.RenderAll();
        }

        internal void RemoveRow() => Page.RemoveKnowledgeAtAsync(Row.Index);
    }

    private sealed class PhraseRowActions
    {
        public PhraseRow Row;
        public ContextPage Page;
        public FrameworkElement Anchor;
        public PhraseRow Phrase;

        internal void CopyBody()
        {
            try
            {
                Clipboard.SetText(Row.Body);
            }
            catch (ExternalException)
            {
                Page.ShowToast(Localizer.T("这次没有成功,请再试一次"), true);
            }
        }

        internal void EditPhrase()
        {
            Page.OnPhraseActionClickAsync(Anchor, new RoutedEventArgs());
        }

        internal void TogglePhrase()
        {
            Page.knowledgeSelection.Toggle(Phrase.Source.Id, Page.PhraseKeys());
            Page.RenderAll();
        }

        internal void OpenPhraseMenu()
        {
            Page.OnPhraseSaveClickAsync(Anchor, new RoutedEventArgs());
        }
    }

    private sealed class KnowledgeRowActions
    {
        public ContextPage Page;
        public KnowledgeRow Row;

        internal async void DeleteKnowledgeAsync()
        {
            if (await KnowledgeTitleEditor.EditTitleAsync(Page.knowledgeState.Items[Row.Index], Window.GetWindow(Page)) != null)
                await Page.ReloadActiveAsync(false);
        }

        internal void ToggleKnowledge()
        {
            Page.knowledgeSelection2.Toggle(Row.Id, Page.KnowledgeKeys());
            Page.RenderAll();
        }

        internal void ConfirmDelete()
        {
            if (!ConfirmDialog.Ask(Window.GetWindow(Page), Localizer.T("删除文档"), Localizer.T("删除「{0}」？", Row.Title), Localizer.T("删除"), true))
                return;
            Page.ReloadPageAsync(Row.Index);
        }
    }
}
