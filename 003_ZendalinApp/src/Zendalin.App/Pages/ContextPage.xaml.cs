/*
 * Code-behind for a tabbed page showing dictionary words, phrases, cloud clipboard items and
 * knowledge documents. New data comes in through RenderDictionary, RenderPhrases and
 * RenderKnowledge, which marshal to the UI thread and may store it in ContextCache, or through
 * RefreshFromCache; each path ends in RenderAll. RenderAll derives the effective tab from the
 * saved mode and the current entitlements, then rebuilds visibility, counts, selection state and
 * item sources for every panel. Selections are reconciled against the currently filtered keys on
 * each render, so ids that are hidden or gone drop out. Unloading sets isSuspended and bumps
 * generation, so queued cache callbacks discard themselves. Comparing account keys keeps a
 * previous account's data off screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zendalin.App.Controls;
using Zendalin.Core;
using Zendalin.Core.Context;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;
using Zendalin.Core.UserData;
using Zendalin.Net;

namespace Zendalin.App.Pages;

public partial class ContextPage : UserControl
{
    private readonly AppServices services;
    /// <summary>
    /// Incremented on unload; queued callbacks compare a captured copy against it and skip their
    /// work once it has moved.
    /// </summary>
    private long generation;
    /// <summary>
    /// Set on unload; change handlers check it before queueing any UI work.
    /// </summary>
    private bool isSuspended;
    private string? cachedAccountKey;
    /// <summary>
    /// Account that clipItems belong to; null means there is no clipboard list to show, and
    /// RenderAll resets it when the signed-in account differs.
    /// </summary>
    private string? clipboardAccountKey;
    /// <summary>
    /// The user's chosen mode as read from preferences, before gating; tabState holds the effective
    /// mode that RenderAll derives from it on every render.
    /// </summary>
    private ContextTabState persistedTabState;
    private bool isBusy;
    private bool isAddingDictionaryWord;
    private bool hasPendingRefresh;

    private readonly AsyncLocal<string?> asyncAccountKey = new();
    private DictionaryPageState dictionaryState = new(Array.Empty<string>(), null, DictionaryFilter.All, "");
    private PhrasesPageState phrasesState = new(Array.Empty<ServerPhrase>());
    private KnowledgePageState knowledgeState = new(Array.Empty<KnowledgeItem>(), null);
    private readonly DictionarySelection dictionarySelection = new();
    private readonly DictionarySelection clipboardSelection = new();
    private readonly DictionarySelection phraseSelection = new();
    private readonly DictionarySelection knowledgeSelection = new();
    private IReadOnlyList<CloudClipItem> clipItems = Array.Empty<CloudClipItem>();
    private ContextTabState tabState = new(ContextTabState.DefaultMode);
    /// <summary>
    /// Lets UpdateFilterButtons restyle each filter's underline and label directly, without walking
    /// the visual tree.
    /// </summary>
    private readonly Dictionary<DictionaryFilter, (Border, TextBlock)> filterButtons = new();
    private readonly HashSet<string> togglingKnowledgeIds = new(StringComparer.Ordinal);

    /// <summary>
    /// The parameterless constructor used from XAML binds the page to the shared service container.
    /// </summary>
    public ContextPage() : this(AppServices.Shared)
    {
    }

    internal ContextPage(AppServices services)
    {
        this.services = services;
        // The saved mode string is read from preferences (null when absent) and converted through
        // FromPersisted.
        persistedTabState = new ContextTabState(ContextTabState.FromPersisted(
            services.Preferences.Load().String("zendalin.context.selectedMode", null)));
        // Named elements are null until InitializeComponent runs, so every handler and property
        // assignment below must come after it.
        InitializeComponent();

        DictionaryEmptyState.ActionClick += OnAddClickAsync;
        PhraseEmptyState.ActionClick += OnAddClickAsync;
        KnowledgeEmptyState.ActionClick += OnKnowledgeAddMenuClick;
        PhrasesTab.Click += async (_, _) => await ApplyModeAsync(ContextMode.Phrases);
        ClipboardTab.Click += (_, _) => EnsureClipboardMode();
        // OpenEvent is routed, so a handler on the list catches opens raised by text controls
        // inside any row.
        ClipboardList.AddHandler(LibraryScrollableText.OpenEvent, new RoutedEventHandler(ForwardClipboardOpen));
        PhrasesList.AddHandler(LibraryScrollableText.OpenEvent, new RoutedEventHandler(ForwardPhraseOpen));

        ManagementHost.PageTitle = ContextTabState.Title;
        DictionaryTab.Content = ContextTabState.Label(ContextMode.Dictionary);
        BuildFilterButtons();
        PhrasesTab.Content = ContextTabState.Label(ContextMode.Phrases);
        ClipboardTab.Content = ContextTabState.Label(ContextMode.Clipboard);
        KnowledgeTab.Content = ContextTabState.Label(ContextMode.Knowledge);
        DictionaryEmptyState.Title = DictionaryPageState.EmptyTitle;
        DictionaryEmptyState.Subtitle = DictionaryPageState.EmptyDetail;
        DictionaryEmptyState.ActionTitle = L.T("添加");
        PhraseEmptyState.Title = PhrasesPageState.EmptyTitle;
        PhraseEmptyState.Subtitle = PhrasesPageState.EmptyDetail;
        PhraseEmptyState.ActionTitle = L.T("添加");
        KnowledgeEmptyState.Title = KnowledgePageState.EmptyTitle;
        KnowledgeEmptyState.Subtitle = KnowledgePageState.EmptyDetail;
        KnowledgeEmptyState.ActionTitle = L.T("添加");

        // Filling state from the cache before the first render lets the page show the last known
        // data instead of empty states.
        RefreshFromCache(UserDataKind.Dictionary);
        RefreshFromCache(UserDataKind.Phrases);
        RefreshFromCache(UserDataKind.Knowledge);
        RenderAll();
        Loaded += OnLoadedAsync;
        Unloaded += OnUnloaded;
    }

    private void OnEntitlementsChanged()
    {
        // InvokeAsync queues the cap update on the dispatcher without blocking whoever raised the
        // event.
        Dispatcher.InvokeAsync(ApplyKnowledgeCap);
    }

    private void OnDictLearned(string term)
    {
        if (!isSuspended)
        {
            // The learned term itself is ignored; any learned word triggers a full fresh reload.
            Dispatcher.InvokeAsync(ReloadFresh);
        }
    }

    private void OnUserDataChanged(UserDataKind kind)
    {
        // Queueing onto a dispatcher that has begun shutting down is avoided.
        if (isSuspended || Dispatcher.HasShutdownStarted) return;
        // Generation and account are captured now and rechecked on the UI thread. For example, if
        // the page unloads in between, generation moves from 3 to 4, the captured 3 no longer
        // matches, and the refresh is skipped.
        var revision = generation;
        var key = GetAccountKey();
        Dispatcher.InvokeAsync(() =>
        {
            if (!isSuspended && revision == generation && key == GetAccountKey()) RefreshFromCache(kind);
        });
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        isSuspended = true;
        // Bumping generation invalidates refreshes that are already queued; the unsubscriptions
        // below stop new events from arriving.
        generation++;
        services.ContextCache.Changed -= OnUserDataChanged;
        services.DictLearned -= OnDictLearned;
        services.Entitlements.Changed -= OnEntitlementsChanged;
    }

    private FeatureGate.State GetEntitlementState()
    {
        return FeatureGate.StateOf(FeatureGate.Feature.KnowledgeBase, services.Entitlements.Current);
    }

    private void HandleGateRejection(Exception error)
    {
        // Only gate rejections trigger a quota refresh; any other error is ignored here.
        if (FeatureGate.IsRejection(error)) services.RequestQuotaRefresh();
    }

    internal void OnModeChanged(ContextMode mode)
    {
        // Triggers a reload only when the page is loaded and the requested mode is already
        // showing; it never switches tabs itself.
        if (IsLoaded && tabState.Mode == mode)
        {
            _ = ReloadActiveAsync(false);
        }
    }

    private void RenderAll()
    {
        var gate = GetEntitlementState();
        // Gating is recomputed on every render, so an entitlement change can move the user off a
        // tab without altering the saved choice.
        tabState = persistedTabState.Gated(gate);
        // A clipboard list loaded for another account is discarded before anything is drawn.
        if (clipboardAccountKey != GetAccountKey())
        {
            clipboardAccountKey = null;
            clipItems = Array.Empty<CloudClipItem>();
        }
        RenderClipboard();

        var clipboardGate = FeatureGate.StateOf(FeatureGate.Feature.ClipboardSync, services.Entitlements.Current);
        ClipboardTab.Visibility = (clipboardGate != FeatureGate.State.Off).ToVisibility();
        ClipboardTab.Content = clipboardGate != FeatureGate.State.Locked
            ? ContextTabState.Label(ContextMode.Clipboard)
            : PageElementFactory.CreateLabeledRow(ContextTabState.Label(ContextMode.Clipboard));
        // Off hides the clipboard tab and Locked shows it as a labeled row; in either case a
        // selected clipboard mode falls back to Dictionary.
        if (tabState.Mode == ContextMode.Clipboard && clipboardGate != FeatureGate.State.On)
            tabState = new ContextTabState(ContextMode.Dictionary);
        KnowledgeTab.Visibility = ContextTabState.ShowKnowledgeTab(gate).ToVisibility();
        KnowledgeTab.Content = !ContextTabState.KnowledgeTabLocked(gate)
            ? ContextTabState.Label(ContextMode.Knowledge)
            : PageElementFactory.CreateLabeledRow(ContextTabState.Label(ContextMode.Knowledge));
        DictionaryTab.IsChecked = tabState.Mode == ContextMode.Dictionary;
        PhrasesTab.IsChecked = tabState.Mode == ContextMode.Phrases;
        ClipboardTab.IsChecked = tabState.Mode == ContextMode.Clipboard;
        KnowledgeTab.IsChecked = tabState.Mode == ContextMode.Knowledge;
        DictionaryPanel.Visibility = (tabState.Mode == ContextMode.Dictionary)
            .ToVisibility();
        PhrasesPanel.Visibility = (tabState.Mode == ContextMode.Phrases)
            .ToVisibility();
        ClipboardPanel.Visibility = (tabState.Mode == ContextMode.Clipboard).ToVisibility();
        KnowledgePanel.Visibility = (tabState.Mode == ContextMode.Knowledge).ToVisibility();
        AddButton.Visibility = tabState.ShowShellAddButton.ToVisibility();
        KnowledgeAddButton.Visibility = (tabState.Mode == ContextMode.Knowledge).ToVisibility();
        DictionaryCountText.Text = dictionaryState.CountHeader;
        var dictionaryKeys = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(dictionaryState.VisibleRows, row => row.Item1));
        // Reconciling before the counts are read keeps the selection bar and select-all state
        // limited to rows that are currently visible.
        dictionarySelection.Reconcile(dictionaryKeys);
        // The filter bar is hidden while anything is selected, and the selection bar appears in
        // its place.
        DictionaryFilterBar.Visibility = (dictionaryState.ShowFilterBar && dictionarySelection.Count == 0)
            .ToVisibility();
        DictionarySelectionBar.Visibility = (dictionarySelection.Count > 0).ToVisibility();
        DictionarySelectedCount.Text = L.T("已选择 {0} 个词", dictionarySelection.Count);
        // The Count > 0 check is needed because All on an empty list returns true, which would
        // otherwise show select-all as checked for an empty list.
        DictionarySelectAll.IsChecked = dictionaryKeys.Count > 0 &&
            System.Linq.Enumerable.All(dictionaryKeys, dictionarySelection.Contains);
        DictionaryBulkButton.IsEnabled = !isBusy;
        UpdateFilterButtons();
        DictionaryFilteredEmptyText.Text = dictionaryState.FilteredEmptyText;
        DictionaryFilteredEmptyText.Visibility = dictionaryState.ShowFilteredEmpty.ToVisibility();
        DictionaryEmptyState.Visibility = dictionaryState.ShowEmptyState.ToVisibility();
        DictionaryList.Visibility = dictionaryState.ShowList.ToVisibility();
        DictionaryList.ItemsSource = DictionaryRow.All(dictionaryState.VisibleRows, dictionarySelection);
        var phraseKeys = PhraseKeys();
        phraseSelection.Reconcile(phraseKeys);
        PhraseCountText.Text = phrasesState.CountHeader;
        PhraseCountText.Visibility = phrasesState.ShowList.ToVisibility();
        PhraseSelectionBar.Visibility = (phraseSelection.Count > 0).ToVisibility();
        PhraseSelectedCount.Text = L.T("已选择 {0} 条", phraseSelection.Count);
        PhraseSelectAll.IsChecked = phraseKeys.Count > 0 && phraseKeys.All(phraseSelection.Contains);
        PhraseBulkButton.IsEnabled = !isBusy;
        PhraseEmptyState.Visibility = phrasesState.ShowEmptyState.ToVisibility();
        var filteredPhrases = FilterPhrases();
        PhraseFilteredEmptyText.Text = L.T("没有找到匹配的常用语");
        // ShowEmptyState covers having no phrases at all, while this text covers phrases that
        // exist but match no search.
        PhraseFilteredEmptyText.Visibility = (phrasesState.ShowList && filteredPhrases.Count == 0).ToVisibility();
        PhrasesList.Visibility = (phrasesState.ShowList && filteredPhrases.Count > 0).ToVisibility();
        PhrasesList.ItemsSource = PhraseRow.All(filteredPhrases, phraseSelection);
        var knowledgeKeys = KnowledgeKeys();
        knowledgeSelection.Reconcile(knowledgeKeys);
        KnowledgeHeaderPanel.Visibility = knowledgeState.ShowList.ToVisibility();
        KnowledgeSelectionBar.Visibility = (knowledgeSelection.Count > 0)
            .ToVisibility();
        KnowledgeSelectedCount.Text = L.T("已选择 {0} 条", knowledgeSelection.Count);
        KnowledgeSelectAll.IsChecked = knowledgeKeys.Count > 0 && knowledgeKeys.All(knowledgeSelection.Contains);
        KnowledgeBulkButton.IsEnabled = !isBusy;
        KnowledgeCountText.Text = knowledgeState.CountHeader;
        KnowledgeBytesText.Text = knowledgeState.TotalBytesHeader;
        // A null notice hides the text, and the empty string avoids binding null.
        KnowledgeOverCapText.Text = knowledgeState.OverCapNotice ?? "";
        KnowledgeOverCapText.Visibility = (knowledgeState.OverCapNotice != null).ToVisibility();
        KnowledgeEmptyState.Visibility = knowledgeState.ShowEmptyState.ToVisibility();
        var filteredKnowledge = FilterKnowledge();
        KnowledgeFilteredEmptyText.Text = L.T("没有找到匹配的内容");
        KnowledgeFilteredEmptyText.Visibility = (knowledgeState.ShowList && filteredKnowledge.Count == 0).ToVisibility();
        KnowledgeList.Visibility = (knowledgeState.ShowList && filteredKnowledge.Count > 0).ToVisibility();
        // The current time is taken once per render and passed to every row.
        KnowledgeList.ItemsSource = KnowledgeRow.All(filteredKnowledge, System.DateTimeOffset.UtcNow, knowledgeSelection);
    }

    private void RenderClipboard()
    {
        var keys = ClipboardKeys();
        clipboardSelection.Reconcile(keys);
        ClipboardCountText.Text = L.T("{0} / {1} 条 · 保留 {2} 天", clipItems.Count, 20, 7);
        // The count line shows only when a clipboard list is loaded for the current account and
        // has items.
        ClipboardCountText.Visibility = (clipboardAccountKey != null && clipItems.Count > 0).ToVisibility();
        ClipboardSelectionBar.Visibility = (clipboardSelection.Count > 0).ToVisibility();
        ClipboardSelectedCount.Text = L.T("已选择 {0} 条", clipboardSelection.Count);
        ClipboardSelectAll.IsChecked = keys.Count > 0 && keys.All(clipboardSelection.Contains);
        ClipboardBulkButton.IsEnabled = !isBusy;
        var found = FilterClipboardItems();
        ClipboardEmptyText.Text = L.T("没有找到匹配的内容");
        ClipboardEmptyText.Visibility = (clipboardAccountKey != null && clipItems.Count > 0 && found.Count == 0)
            .ToVisibility();
        // A null source empties the list when no account's clipboard is loaded.
        ClipboardList.ItemsSource = clipboardAccountKey == null ? null : ClipboardRow.All(found, clipboardSelection);
    }

    private IReadOnlyList<CloudClipItem> FilterClipboardItems()
    {
        // Each call builds a new list; RenderClipboard filters once through ClipboardKeys and
        // again here.
        return [.. clipItems.Where(MatchesClipboardSearch)];
    }

    private IReadOnlyList<(ServerPhrase Item, int Index)> FilterPhrases()
    {
        // Indexes are assigned before Where, so Index is the position in the full Items list,
        // which the menu actions use.
        return [.. phrasesState.Items.Select((item, index) => (item, index)).Where(MatchesPhraseSearch)];
    }

    private IReadOnlyList<(KnowledgeItem Item, int Index)> FilterKnowledge()
    {
        return [.. knowledgeState.Items.Select((item, index) => (item, index)).Where(MatchesKnowledgeSearch)];
    }

    private IReadOnlyList<string> ClipboardKeys()
    {
        return [.. FilterClipboardItems().Select(entry => entry.Id)];
    }

    private IReadOnlyList<string> PhraseKeys()
    {
        return [.. FilterPhrases().Select(row => row.Item.Id)];
    }

    private IReadOnlyList<string> KnowledgeKeys()
    {
        return [.. FilterKnowledge().Select(row => row.Item.Id)];
    }

    private void OnClipboardSearchChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire during InitializeComponent before the list field is assigned; this
        // null check covers that case.
        if (ClipboardList == null) return;
        // Any search change clears the selection; the clipboard search re-renders only its own
        // panel, while the other searches re-render the whole page.
        clipboardSelection.Clear();
        RenderClipboard();
    }

    private void OnPhrasesSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (PhrasesList == null) return;
        phraseSelection.Clear();
        RenderAll();
    }

    private void OnKnowledgeSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (KnowledgeList == null) return;
        knowledgeSelection.Clear();
        RenderAll();
    }

    private void BuildFilterButtons()
    {
        foreach (var filter in DictionaryFilters.All)
        {
            // Each filter button stacks a label over a two-pixel underline; Tag carries the filter
            // value for ApplyDictionaryFilter.
            var title = new TextBlock { Text = DictionaryFilters.Title(filter), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
            var underline = new Border
            {
                Height = 2, CornerRadius = new CornerRadius(1), Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(title);
            stack.Children.Add(underline);
            var button = new Button
            {
                Style = (Style)FindResource("NavRowStyle"),
                Padding = new Thickness(0),
                MinWidth = 80,
                MinHeight = 44,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = stack,
                Tag = filter
            };
            button.Click += ApplyDictionaryFilter;
            filterButtons[filter] = (underline, title);
            DictionaryFilterBar.Children.Add(button);
        }
    }

    private void UpdateFilterButtons()
    {
        foreach (var (filter, (underline, title)) in filterButtons)
        {
            // The label is rebuilt with the per-filter count, for example the title followed by
            // 12. Only the active filter gets the semibold font and a visible underline; the
            // others keep a transparent underline, so their height does not change.
            title.Text = $"{DictionaryFilters.Title(filter)} {dictionaryState.CountFor(filter)}";
            var sel = filter == dictionaryState.Filter;
            title.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
            title.Foreground = (Brush)FindResource(sel ? "PrimaryTextBrush" : "MutedTextBrush");
            underline.Background = sel ? (Brush)FindResource("PrimaryTextBrush") : Brushes.Transparent;
        }
    }

    private void RenderDictionary(DictionaryPageState state, bool shouldCache = true)
    {
        // Dispatcher.Invoke runs the update synchronously on the UI thread, so this can be called
        // from a background task.
        Dispatcher.Invoke(() =>
        {
            dictionaryState = state;
            if (shouldCache)
                services.ContextCache.Store(UserDataKind.Dictionary, new DictionaryContextData(state.Entries, state.Sources ?? new Dictionary<string, DictionaryTermSource>()));
            RenderAll();
        });
    }

    private void RenderPhrases(PhraseList list, string account, bool shouldStore = true)
    {
        Dispatcher.Invoke(() =>
        {
            // The new phrase state is derived from the previous one through Adopt, together with
            // the account.
            phrasesState = phrasesState.Adopt(list, account);
            if (shouldStore) services.ContextCache.Store(UserDataKind.Phrases, list);
            RenderAll();
        });
    }

    private string GetAccountKey() => AccountKey.Of(services.Tokens.Get());

    private void RenderKnowledge(KnowledgePageState state, bool shouldStore = true)
    {
        Dispatcher.Invoke(() =>
        {
            knowledgeState = state;
            // Passing false leaves the cache untouched and only updates the page.
            if (shouldStore) services.ContextCache.Store(UserDataKind.Knowledge, state.Items);
            RenderAll();
        });
    }

    private void ShowToast(string message, bool isError = false) => ToastHost.Show(this, message, isError);
}
