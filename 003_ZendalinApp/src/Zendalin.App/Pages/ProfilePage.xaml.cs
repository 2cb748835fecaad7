/*
 * Lets the user edit their display name and manage a list of saved memories whose visibility
 * depends on the current entitlements. The constructor fills in static labels, draws an empty
 * initial state and subscribes to entitlement changes. On load it fetches the quota and, if the
 * memories section is shown, the memories list, both at once. Name edits and memory changes update
 * immutable state records (_nameEditor, _memories), which are replaced with `with` copies and then
 * drawn by the RenderName and RenderMemories methods. Every memory change finishes by reloading
 * the whole list from the backend.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zendalin.App.Controls;
using Zendalin.Core;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages
{
    public partial class ProfilePage : UserControl
    {
        private readonly AppServices _services = AppServices.Shared;
        private MemoriesPageState _memories = new MemoriesPageState(Array.Empty<UserMemory>(), true, null, false);
        private DisplayNameEditorState _nameEditor = DisplayNameEditorState.ForEdit(null);
        /// <summary>
        /// Set while the code writes NameTextBox itself, so NameChanged can tell those writes apart
        /// from typing.
        /// </summary>
        private bool _suppressNameTextChanged;
        /// <summary>
        /// Once true, later quota refreshes keep the user's text in the box and update only the
        /// editor's initial value.
        /// </summary>
        private bool _hasEditedName;
        /// <summary>
        /// Starts true and is recalculated by RenderGate; OnLoaded and RenderAfterProShift read it
        /// to decide whether to fetch memories.
        /// </summary>
        private bool _showsMemories = true;

        public ProfilePage()
        {
            InitializeComponent();
            PageHeader.PageTitle = ShellState.Title(ShellItem.Profile);
            PageHeader.BackTitle = ShellState.Title(ShellItem.Settings);
            PageHeader.BackClick += GoBackToSettings;

            SectionTitleText.Text = DisplayNameEditorState.SectionTitle;
            PlaceholderText.Text = DisplayNameEditorState.Placeholder;
            SaveButton.Content = DisplayNameEditorState.SaveButtonTitle;
            MemoriesTitleText.Text = MemoriesPageState.Title;
            LoadingText.Text = MemoriesPageState.LoadingText;
            MemoriesEmptyState.Title = MemoriesPageState.EmptyStateText;
            FooterText.Text = MemoriesPageState.FooterText;
            CreateButton.ToolTip = MemoriesPageState.CreateButtonTitle;
            ProBadgeText.Text = "Pro";

            BrushHelpers.ApplyTextTone(MemoriesErrorText, true);
            // Draws the page before any backend data arrives; OnLoaded fills it in later.
            RenderMemories();
            RenderName();
            RenderGate();
            _services.Entitlements.Changed += EntitlementsChanged;
            Loaded += OnLoaded;
        }

        private void GoBackToSettings(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Settings);
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The gate is recalculated here so _showsMemories matches the current entitlements
            // before deciding whether to fetch memories.
            RenderGate();
            await Task.WhenAll(
                _showsMemories ? RefreshMemories() : Task.CompletedTask,
                RefreshQuota());
        }

        private FeatureGate.State Gate() => MemoriesPageState.Gate(_services.Entitlements.Current);

        private void RenderGate()
        {
            var gate = Gate();
            _showsMemories = MemoriesPageState.ShowSection(gate);
            var vis = VisibilityHelpers.ToVisibility(_showsMemories);
            MemoriesSection.Visibility = vis;
            FooterText.Visibility = vis;
            ProBadge.Visibility = VisibilityHelpers.ToVisibility(MemoriesPageState.ShowsProBadge(gate));
        }

        private void EntitlementAction(Exception error)
        {
            if (FeatureGate.IsRejection(error)) _services.RequestQuotaRefresh();
        }

        private async Task RefreshQuota()
        {
            // On success the main window shows the quota and the editor's Initial becomes the
            // server name. The text box is overwritten, with null shown as "", only while the user
            // hasn't typed. The parameterless RenderName then updates the save button and counter.
            // Any failure is swallowed, so the page keeps its previous state.
            try { var quota = await _services.Backend.GetQuotaAsync(); Dispatcher.Invoke(() => { ((MainWindow)Window.GetWindow(this))?.RenderQuota(quota); _nameEditor = _nameEditor with { Initial = quota.DisplayName }; if (!_hasEditedName) RenderName(quota.DisplayName ?? ""); RenderName(); }); } catch { }
        }

        private void RenderName(string text)
        {
            _suppressNameTextChanged = true;
            NameTextBox.Text = text;
            _suppressNameTextChanged = false;
        }

        private void NameChanged(object sender, TextChangedEventArgs e)
        {
            // Text set through RenderName(string) updates the editor's Name without counting as a
            // user edit.
            if (!_suppressNameTextChanged) _hasEditedName = true;
            _nameEditor = _nameEditor with { Name = NameTextBox.Text };
            // Any keystroke hides the last save error.
            NameErrorText.Visibility = Visibility.Collapsed;
            RenderName();
        }

        private async void NameKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; await SaveDisplayName(); } }
        private async void SaveButtonClick(object sender, RoutedEventArgs e) => await SaveDisplayName();
        private async Task SaveDisplayName()
        {
            // This guard also covers the Enter key path, which works even when the save button is
            // hidden.
            if (!_nameEditor.CanSave) return;
            var name = _nameEditor.TrimmedName;
            // Stops a second save from starting while the request is running; the finally block
            // turns the button back on.
            SaveButton.IsEnabled = false;
            try
            {
                var saved = await _services.Backend.PatchDisplayNameAsync(name);
                // After a successful save, the editor restarts from the saved name and the box
                // shows it without marking an edit. The edit flag is cleared, so later quota
                // refreshes may update the box again, and the main window is told about the new
                // name.
                Dispatcher.Invoke(() => { _nameEditor = DisplayNameEditorState.ForEdit(saved); RenderName(saved); _hasEditedName = false; RenderName(); ((MainWindow)Window.GetWindow(this))?.OnDisplayNameSaved(saved); });
            }
            catch (Exception error)
            {
                Dispatcher.Invoke(() => { NameErrorText.Text = PageErrors.Describe(error, L.T("保存失败：")); BrushHelpers.ApplyTextTone(NameErrorText, true); NameErrorText.Visibility = Visibility.Visible; });
            }
            finally { Dispatcher.Invoke(EnableSaveButton); }
        }

        private void RenderName()
        {
            SaveButton.Visibility = VisibilityHelpers.ToVisibility(_nameEditor.CanSave);
            RowStateHelpers.ApplyRowState(PlaceholderText, CounterText, _nameEditor.ShowPlaceholder, _nameEditor.CounterText, _nameEditor.IsOverLimit);
        }

        private void RenderMemories()
        {
            MemoriesErrorText.Text = _memories.ErrorMessage ?? "";
            // The create button needs both the state's quota check and a visible memories section.
            CreateButton.Visibility = VisibilityHelpers.ToVisibility(_memories.ShowCreateSectionFor(_services.Entitlements.Quota) && _showsMemories);
            var editing = VisibilityHelpers.ToVisibility(_memories.IsEditing);
            // The rows are rebuilt on every render, and each row is given the current editing
            // visibility.
            MemoriesList.ItemsSource = _memories.Items.Select(i => MemoryRow.From(i, editing)).ToList();
            VisibilityHelpers.SetListVisibility(_memories.ListContent, LoadingPanel, MemoriesErrorText, MemoriesEmptyState, ListPanel);
        }

        private void RenderMemories(MemoriesPageState state)
        {
            // _memories is assigned inside the dispatcher call, so the state only changes on the
            // UI thread.
            Dispatcher.Invoke(() => { _memories = state; RenderMemories(); });
        }

        private void RenderMemoryStatus(string message, bool isError = false) => ToastHost.Show(this, message, isError);

        private async Task RefreshMemories()
        {
            RenderMemories(_memories with { IsLoading = true, ErrorMessage = null });
            try
            {
                var items = await _services.Backend.GetMemoriesAsync();
                // _memories is read again after the await, so changes made during the fetch, such
                // as IsEditing, are kept.
                RenderMemories(_memories with { Items = items, IsLoading = false, ErrorMessage = null });
            }
            catch (Exception error) { RenderMemories(_memories with { IsLoading = false, ErrorMessage = PageErrors.Describe(error, L.T("加载失败：")) }); }
        }

        /// <summary>
        /// Shows a success or failure toast. A failure that FeatureGate counts as a rejection also
        /// requests a quota refresh. The list is reloaded either way.
        /// </summary>
        private async Task RunMemoryCommand(Func<Task> operation, string success, string fail)
        {
            try { await operation(); RenderMemoryStatus(success, false); }
            catch (Exception error) { RenderMemoryStatus(PageErrors.Describe(error, fail), true); EntitlementAction(error); }
            await RefreshMemories();
        }

        private void ToggleEdit(object s, RoutedEventArgs e) => RenderMemories(_memories with { IsEditing = !_memories.IsEditing });
        private async void CreateMemory(object s, RoutedEventArgs e)
        {
            var gate = Gate();
            // When creation is blocked, the upgrade dialog appears only if the Pro badge is shown;
            // otherwise the click does nothing.
            if (!MemoriesPageState.CanCreate(gate)) { if (MemoriesPageState.ShowsProBadge(gate)) UpgradeDialog.For(null, Window.GetWindow(this), Zendalin.Core.Pro.UpgradeReason.ProFeature).ShowDialog(); return; }
            // Once the memory cap is reached, the upgrade dialog opens with the MemoryCap reason
            // instead of the editor.
            if (!_memories.CanAddMore(_services.Entitlements.MemoryCap)) { UpgradeDialog.For(null, Window.GetWindow(this), Zendalin.Core.Pro.UpgradeReason.MemoryCap).ShowDialog(); return; }
            var dialog = MemoryEditorDialog.ForCreate(Window.GetWindow(this));
            // ShowDialog returns bool?, so `is true` treats both false and null as cancel.
            if (dialog.ShowDialog() is true) await RunMemoryCommand(() => _services.Backend.AddMemoryAsync(dialog.SaveValue), L.T("已添加。"), L.T("添加失败："));
        }
        private async void EditMemory(object s, RoutedEventArgs e)
        {
            var row = RowFromSender(s);
            var dialog = MemoryEditorDialog.ForEdit(row.Content, Window.GetWindow(this));
            if (dialog.ShowDialog() is true) await RunMemoryCommand(() => _services.Backend.UpdateMemoryAsync(row.Id, dialog.SaveValue), L.T("已保存。"), L.T("保存失败："));
        }
        private async void DeleteMemory(object s, RoutedEventArgs e)
        {
            var row = RowFromSender(s);
            // Deletion skips RunMemoryCommand: the success toast text comes from the delete
            // result, and a failure does not request a quota refresh.
            try { RenderMemoryStatus(PageStatus.ForMemoryDelete(await _services.Backend.DeleteMemoryAsync(row.Id)), false); }
            catch (Exception error) { RenderMemoryStatus(PageErrors.Describe(error, L.T("删除失败：")), true); }
            await RefreshMemories();
        }
        private void OverflowButtonClick(object sender, RoutedEventArgs e) => ShowOverflow((FrameworkElement)sender);
        /// <summary>
        /// Marking the event handled stops the default menu, so right-click shows the same menu as
        /// the overflow button.
        /// </summary>
        private void OverflowContextMenuOpening(object s, ContextMenuEventArgs e) { e.Handled = true; ShowOverflow((FrameworkElement)s); }
        private void ShowOverflow(FrameworkElement sender)
        {
            var menu = new ContextMenu { PlacementTarget = sender };
            // The handlers receive the overflow element as sender, so RowFromSender can read the
            // row from its DataContext.
            menu.Items.Add(ActionMenus.Item(L.T("编辑"), "\uE70F", () => EditMemory(sender, new RoutedEventArgs()), false, true));
            menu.Items.Add(ActionMenus.Item(L.T("删除"), "\uE74D", () => DeleteMemory(sender, new RoutedEventArgs()), true, true));
            ActionMenus.Open(menu);
        }

        /// <summary>
        /// Throws InvalidCastException if the element's DataContext is not a MemoryRow.
        /// </summary>
        private static MemoryRow RowFromSender(object sender) => (MemoryRow)((FrameworkElement)sender).DataContext;

        /// <summary>
        /// The render is queued on the UI thread without waiting for it, so the event can be raised
        /// from any thread.
        /// </summary>
        private void EntitlementsChanged() => _ = Dispatcher.InvokeAsync(new Action(RenderAfterProShift));

        private void RenderAfterProShift()
        {
            var wasShowing = _showsMemories;
            RenderGate(); RenderMemories();
            // If an upgrade makes the section appear (wasShowing false, _showsMemories now true)
            // after OnLoaded skipped the fetch, the list is loaded here.
            if (!wasShowing && _showsMemories && IsLoaded) _ = RefreshMemories();
        }

        private bool EnableSaveButton() => SaveButton.IsEnabled = true;
    }
}
