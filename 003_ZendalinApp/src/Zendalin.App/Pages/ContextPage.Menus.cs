/*
 * Handles the context page's reactions to user input and to cached data. It redraws the
 * dictionary, phrase or knowledge section from the context cache, opens a read-only viewer for a
 * clipboard entry, and builds the per-row menus for clipboard, dictionary, phrase and knowledge
 * rows. It also offers the three ways to add a knowledge item. The selection sets for each list
 * decide what a row click does: once anything is selected, clicks toggle selection instead of
 * opening the editor or viewer. Clipboard actions stop whenever the stored clipboard account no
 * longer matches the current account key.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Zendalin.App.Controls;
using Zendalin.Core.Context;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;
using Zendalin.Core.UserData;

namespace Zendalin.App.Pages
{
    public partial class ContextPage : System.Windows.Controls.UserControl
    {
        void RefreshFromCache(UserDataKind kind)
        {
            // While the page is suspended, cache updates are dropped entirely, including the final
            // RenderAll.
            if (isSuspended) return;
            // When the account changed since the last refresh, all three section states are reset
            // to empty, so rows from the previous account never stay visible next to the new
            // account's data.
            if (cachedAccountKey != GetAccountKey())
            {
                cachedAccountKey = GetAccountKey();
                dictionaryState = new DictionaryPageState([], null, DictionaryFilter.All, "");
                phrasesState = new PhrasesPageState([]);
                knowledgeState = new KnowledgePageState([], null);
            }
            switch (kind)
            {
                case UserDataKind.Dictionary:
                    var d = services.ContextCache.Read<DictionaryContextData>(kind);
                    // The `with` copy replaces only Entries and Sources and keeps the current
                    // filter and query. A refresh therefore does not undo what the user typed in
                    // the search box.
                    if (d is not null) RenderDictionary(dictionaryState with { Entries = d.Entries, Sources = d.Sources }, false);
                    break;
                case UserDataKind.Phrases:
                    var ph = services.ContextCache.Read<PhraseList>(kind);
                    if (ph is not null) RenderPhrases(ph, GetAccountKey(), false);
                    break;
                case UserDataKind.Knowledge:
                    var k = services.ContextCache.Read<KnowledgeItem[]>(kind);
                    // The knowledge state is rebuilt from scratch each time, taking the item cap
                    // from the current entitlements rather than from the previous state.
                    if (k is not null) RenderKnowledge(new KnowledgePageState(k, services.Entitlements.KnowledgeCap), false);
                    break;
            }
            // RenderAll runs for every kind, even an unmatched kind or a null cache read, so the
            // whole page is redrawn anyway.
            RenderAll();
        }

        void OnClipboardClick(object sender, RoutedEventArgs e)
        {
            // In selection mode a click only toggles this row, and the viewer dialog is not
            // opened.
            if (clipboardSelection.Count > 0) { ToggleClipboardRow(sender, e); e.Handled = true; return; }
            // The viewer opens only for a clipboard row whose data still belongs to the current
            // account while clipboard capture is enabled. Otherwise the click is left unhandled.
            if ((sender as FrameworkElement)?.DataContext is not ClipboardRow row || clipboardAccountKey != GetAccountKey() || !services.Clipboard.Enabled) return;
            // The account is captured now, so the copy command inside the modal dialog uses the
            // account the row was loaded for.
            var account = clipboardAccountKey;
            var panel = new DockPanel { Margin = new Thickness(20) };
            var command = new Button { Content = "\uE8C8", Style = (Style)FindResource("RowActionButtonStyle"), ToolTip = L.T("复制"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            AutomationProperties.SetName(command, L.T("复制"));
            command.Click += (_, _) => CopyClipItem(row.Item, account);
            // Docking the copy button at the top lets the read-only text box added next fill the
            // remaining space of the panel.
            DockPanel.SetDock(command, Dock.Top); panel.Children.Add(command);
            panel.Children.Add(new TextBox { Text = row.Item.Text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 12, 0, 0) });
            new Window { Owner = Window.GetWindow(this), Title = L.T("剪贴板"), Width = 560, Height = 480, MinWidth = 420, MinHeight = 320, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Style = (Style)FindResource("DialogWindowStyle"), Content = panel }.ShowDialog();
            e.Handled = true;
        }
        void OnClipboardMenuClick(object sender, RoutedEventArgs e) => ShowClipboardMenu((FrameworkElement)sender);
        void OnClipboardContextMenu(object sender, ContextMenuEventArgs e) { e.Handled = true; ShowClipboardMenu((FrameworkElement)sender); }
        void ShowClipboardMenu(FrameworkElement source)
        {
            // This repeats the click guard and also requires the page to be in clipboard mode. A
            // menu requested from a stale row after a mode or account switch therefore does
            // nothing.
            if ((source.DataContext as ClipboardRow) is not { } row || tabState.Mode != ContextMode.Clipboard || !services.Clipboard.Enabled || clipboardAccountKey != GetAccountKey()) return;
            var account = clipboardAccountKey;
            var menu = CreateContextMenu(source); menu.Items.Add(ActionMenus.Item(L.T("复制"), "\uE8C8", () => CopyClipItem(row.Item, account), false, true));
            // Selecting through the menu redraws only the clipboard list, while the other lists'
            // select actions call RenderAll.
            menu.Items.Add(ActionMenus.Item(L.T("选择"), "\uE73A", () => { clipboardSelection.Toggle(row.Id, ClipboardKeys()); RenderClipboard(); }, false, true));
            menu.Items.Add(ActionMenus.Item(L.T("删除"), "\uE74D", () => DeleteClipItemAsync(row.Item, account), true, true));
            ActionMenus.Open(menu);
        }

        void OnKnowledgeAddMenuClick(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = KnowledgeAddButton, Placement = PlacementMode.Bottom };
            // The actions are matched to the titles by position, so AddMenuTitles must list URL,
            // file and note in that order. It must also have no more than three entries, or the
            // loop below indexes past the actions array.
            var actions = new Action[] { AddKnowledgeFromUrl, AddKnowledgeFromFile, AddKnowledgeNote }; var titles = KnowledgePageState.AddMenuTitles;
            // Copying i into n gives each Click handler its own index. Because a for-loop variable
            // is shared, handlers capturing i would all see titles.Count when clicked.
            for (int i=0;i<titles.Count;i++) { int n=i; var item=new MenuItem { Header = titles[n] }; item.Click += (_, _) => actions[n](); menu.Items.Add(item); }
            ActionMenus.Open(menu);
        }
        void AddKnowledgeFromUrl() { var dialog = KnowledgeAddDialog.ForUrl(Window.GetWindow(this)); if (dialog.ShowDialog() == true && dialog.Draft is { } draft) AddKnowledgeItemAsync(draft); }
        void AddKnowledgeNote() { var dialog = KnowledgeAddDialog.ForNote(Window.GetWindow(this)); if (dialog.ShowDialog() == true && dialog.Draft is { } draft) AddKnowledgeItemAsync(draft); }
        void AddKnowledgeFromFile()
        {
            var extensions = KnowledgeDraft.TextFileExtensions;
            // The filter joins each extension as a wildcard with semicolons. For example,
            // extensions ".txt" and ".md" give "*.txt;*.md" inside the localized pattern.
            var dialog = new OpenFileDialog { Title = KnowledgePageState.AddMenuTitles[1], Filter = L.T("文本文件|{0}", string.Join(";", extensions.Select(x => "*" + x))), CheckFileExists = true };
            if (dialog.ShowDialog() != true) return;
            string content;
            // The size is checked before reading. 8L * 1024 * 1024 is 8,388,608 bytes, so a 9 MB
            // file is rejected with a toast instead of being loaded into memory. A read failure is
            // reported the same way and ends the add.
            try { var info = new System.IO.FileInfo(dialog.FileName); if (info.Length > 8L * 1024 * 1024) { ShowToast(L.T("这个文件太大了，先挑一个小一点的。"), true); return; } content = System.IO.File.ReadAllText(dialog.FileName); }
            catch (Exception ex) { ShowToast(PageErrors.Describe(ex, L.T("读文件失败：")), true); return; }
            var draft = KnowledgeDraft.FromFile(KnowledgeDraft.NewId(), System.IO.Path.GetFileName(dialog.FileName), content);
            // FromFile returns null when the text has nothing usable, and in that case the user
            // gets a toast instead of a new item.
            if (draft is not null) AddKnowledgeItemAsync(draft); else ShowToast(L.T("这个文件里没有可用的文字。"), true);
        }

        /// <summary>
        /// The tag holds how many 248-pixel-wide slots fit across the results area, never less than
        /// one. For example, 600 pixels gives 2, and 200 pixels gives 1 instead of 0.
        /// </summary>
        void OnResultsSizeChanged(object sender, SizeChangedEventArgs e) => DictionaryList.Tag = Math.Max(1, (int)(e.NewSize.Width / 248));
        void OnDictionarySearchChanged(object sender, TextChangedEventArgs e)
        {
            // The text-changed event can fire while the page is still being built, before
            // DictionaryList exists, so such calls are ignored.
            if (DictionaryList == null) return;
            // The selection is cleared on each query change so that no hidden rows stay selected.
            dictionarySelection.Clear();
            RenderDictionary(dictionaryState with { Query = DictionarySearchBox.Text }, true);
        }
        void ClearDictionarySelection(object sender, RoutedEventArgs e) { dictionarySelection.Clear(); RenderAll(); }
        void SelectAllDictionaryRows(object sender, RoutedEventArgs e) { dictionarySelection.SelectAll(dictionaryState.VisibleRows.Select(row => row.Item1).ToList()); RenderAll(); }
        void ToggleDictionaryRow(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is not DictionaryRow row) return;
            // The toggle receives the keys of the currently visible rows, which are the first
            // element of each VisibleRows tuple.
            dictionarySelection.Toggle(row.Text, dictionaryState.VisibleRows.Select(x => x.Item1).ToList());
            RenderAll();
        }
        void OnDictionaryRowClick(object sender, RoutedEventArgs e)
        {
            // This gives dictionary rows the same click rule as clipboard and phrase rows: toggle
            // while a selection exists, otherwise edit.
            if (dictionarySelection.Count > 0) { ToggleDictionaryRow(sender, e); return; }
            OnDictionaryRowEdit(sender, e);
        }

        static ContextMenu CreateContextMenu(FrameworkElement source) => new ContextMenu { PlacementTarget = source, Placement = PlacementMode.Bottom };

        void OnDictionaryMenuClick(object sender, RoutedEventArgs e) => ShowDictionaryMenu((FrameworkElement)sender);
        void OnDictionaryContextMenu(object sender, ContextMenuEventArgs e) { e.Handled = true; ShowDictionaryMenu((FrameworkElement)sender); }
        void ShowDictionaryMenu(FrameworkElement source)
        {
            if (source.DataContext is not DictionaryRow row) return;
            var menu = CreateContextMenu(source);
            // Edit and delete reuse the row's event handlers with a fresh event argument, so the
            // menu source acts as the sender.
            menu.Items.Add(ActionMenus.Item(L.T("编辑"), "\uE70F", () => OnDictionaryRowEdit(source, new RoutedEventArgs()), false, true));
            menu.Items.Add(ActionMenus.Item(L.T("选择"), "\uE73A", () => { dictionarySelection.Toggle(row.Text, dictionaryState.VisibleRows.Select(x => x.Item1).ToList()); RenderAll(); }, false, true));
            menu.Items.Add(ActionMenus.Item(L.T("删除"), "\uE74D", () => OnDictionaryRowDeleteClick(source, new RoutedEventArgs()), true, true));
            ActionMenus.Open(menu);
        }

        void OnPhraseMenuClick(object sender, RoutedEventArgs e) => ShowPhraseMenu((FrameworkElement)sender);
        void OnPhraseContextMenu(object sender, ContextMenuEventArgs e) { e.Handled = true; ShowPhraseMenu((FrameworkElement)sender); }
        void ShowPhraseMenu(FrameworkElement source)
        {
            var menu = CreateContextMenu(source);
            var row = source.DataContext as PhraseRow;
            // The copy and select entries need a phrase row, but edit and delete are added even
            // when the data context is not one.
            if (row != null) menu.Items.Add(ActionMenus.Item(L.T("复制"), "\uE8C8", () => CopyPhraseBody(row), false, true));
            menu.Items.Add(ActionMenus.Item(L.T("编辑"), "\uE70F", () => OnPhraseRowEdit(source, new RoutedEventArgs()), false, true));
            if (row != null) menu.Items.Add(ActionMenus.Item(L.T("选择"), "\uE73A", () => { phraseSelection.Toggle(row.Source.Id, PhraseKeys()); RenderAll(); }, false, true));
            menu.Items.Add(ActionMenus.Item(L.T("删除"), "\uE74D", () => OnPhraseRowDeleteClick(source, new RoutedEventArgs()), true, true));
            ActionMenus.Open(menu);
        }
        void OnPhraseRowClick(object sender, RoutedEventArgs e)
        {
            if (phraseSelection.Count > 0) { TogglePhraseRow(sender, e); return; }
            OnPhraseRowEdit(sender, e);
        }

        void OnKnowledgeMenuClick(object sender, RoutedEventArgs e) => ShowKnowledgeMenu((FrameworkElement)sender);
        void OnKnowledgeContextMenu(object sender, ContextMenuEventArgs e) { e.Handled = true; ShowKnowledgeMenu((FrameworkElement)sender); }
        void ShowKnowledgeMenu(FrameworkElement source)
        {
            // The index is checked against the current knowledge items so that a row left over
            // from an earlier render does not open a menu for an item that is no longer in the
            // list.
            if (source.DataContext is not KnowledgeRow row || row.Index < 0 || row.Index >= knowledgeState.Items.Count) return;
            var menu = CreateContextMenu(source);
            menu.Items.Add(ActionMenus.Item(L.T("编辑"), "\uE70F", () => EditKnowledgeTitleAsync(row), false, true));
            menu.Items.Add(ActionMenus.Item(L.T("选择"), "\uE73A", () => { knowledgeSelection.Toggle(row.Id, KnowledgeKeys()); RenderAll(); }, false, true));
            // Deletion goes through a confirmation step rather than deleting straight away.
            menu.Items.Add(ActionMenus.Item(L.T("删除"), "\uE74D", () => ConfirmKnowledgeDelete(row), true, true));
            ActionMenus.Open(menu);
        }
    }
}
