/*
 * Shows a user's custom skills and the built-in skills in one page, driven by an immutable
 * SkillsPageState that is replaced with `with` copies and pushed through SetState, which
 * re-renders every list from scratch. The first fetch starts when the control's Loaded event
 * fires. Add, edit, delete and enable changes all go through PerformAsync: it runs one backend
 * call, toasts the outcome, then reloads the list whether the call succeeded or failed. Reordering
 * is different: the new order is shown at once, and the page reloads only if saving it fails. Row
 * clicks and context menus choose their actions by whether the skill is in the custom list.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Zendalin.App.Controls;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Pro;

namespace Zendalin.App.Pages;

/// <summary>Pro custom-skill management.</summary>
public partial class SkillsPage : UserControl
{
    private readonly AppServices _services = AppServices.Shared;
    /// <summary>
    /// The initial state has an empty item list, so the constructor's first Render has nothing to
    /// list until Load fetches skills.
    /// </summary>
    private SkillsPageState _state = new([], true, null, false);

    public SkillsPage()
    {
        InitializeComponent();

        PageFrame.PageTitle = ShellState.Title(ShellItem.Skills);
        PageFrame.BackTitle = ShellState.Title(ShellItem.Account);
        // The null-conditional means the back button does nothing when the hosting window is not a
        // MainWindow.
        PageFrame.BackClick += (_, _) => (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Account);

        LoadingText.Text = SkillsPageState.LoadingText;
        EmptyStateView.Title = SkillsPageState.EmptyStateText;
        CustomFooterText.Text = SkillsPageState.CustomFooterText;
        CreateButton.ToolTip = SkillsPageState.CreateButtonTitle;
        BuiltInHeaderText.Text = SkillsPageState.BuiltInSectionHeader;
        BuiltInFooterText.Text = SkillsPageState.BuiltInFooterText;
        BrushHelpers.ApplyTextTone(ErrorText, true);

        // Render runs once here so the frame subtitle and visibilities reflect the initial state
        // before any data arrives.
        Render();
        // Loaded can fire again if the control is re-attached to the visual tree, and each time it
        // triggers another fetch.
        Loaded += Load;
    }

    /// <summary>
    /// This is async void because it is an event handler, and ReloadAsync catches its own backend
    /// errors.
    /// </summary>
    private async void Load(object? sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    /// <summary>Pushes a freshly-computed <see cref="SkillsPageState"/>. Marshals to the WPF thread
    /// so callers on any thread can use it.</summary>
    private void SetState(SkillsPageState state)
    {
        // Invoke blocks until the UI thread has run the update, and it runs inline when already on
        // that thread; the state is assigned before Render because Render reads it.
        Dispatcher.Invoke(() =>
        {
            _state = state;
            Render();
        });
    }

    private void Toast(string text, bool isError = false)
    {
        ToastHost.Show(this, text, isError);
    }

    private async Task ReloadAsync()
    {
        // Items are kept, so the previous list stays in the state while loading, and any earlier
        // error is cleared.
        SetState(_state with { IsLoading = true, ErrorMessage = null });
        try
        {
            var items = await _services.Backend.GetSkillsAsync();
            // `_state` is read after the await, so changes made in the meantime, such as toggling
            // edit mode, survive and only these fields are overwritten.
            SetState(_state with { Items = items, IsLoading = false, ErrorMessage = null });
        }
        catch (Exception ex)
        {
            // On failure Items is left unchanged, so the last successful list stays alongside the
            // error message.
            SetState(_state with { IsLoading = false, ErrorMessage = PageErrors.Describe(ex, L.T("加载失败：")) });
        }
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        // Edit mode only changes whether each custom row's edit controls are visible; Render
        // applies this.
        SetState(_state with { IsEditing = !_state.IsEditing });
    }

    private async void NewSkill_Click(object? sender, RoutedEventArgs e)
    {
        // The cap is checked before the editor opens, so a user at the limit gets the upgrade
        // dialog and nothing is sent.
        if (!_state.CanAddMore(_services.Entitlements.SkillCap))
        {
            UpgradeDialog.For(null, Window.GetWindow(this), UpgradeReason.SkillCap).ShowDialog();
            return;
        }
        var dialog = SkillEditorDialog.ForCreate(Window.GetWindow(this));
        // Cancelling or closing the dialog returns false or null, and either one aborts without a
        // backend call.
        if (dialog.ShowDialog() != true) return;
        await PerformAsync(
            action: () => _services.Backend.AddSkillAsync(dialog.SaveName, dialog.SaveDescription, dialog.SaveBody),
            successMessage: L.T("已添加。"),
            errorPrefix: L.T("添加失败："));
    }

    private async void Edit_Click(object? sender, RoutedEventArgs e)
    {
        var skill = RowOf(sender!).Source;
        var dialog = SkillEditorDialog.ForEdit(skill, Window.GetWindow(this));
        if (dialog.ShowDialog() != true) return;
        await PerformAsync(
            action: () => _services.Backend.UpdateSkillAsync(skill.Id, dialog.SaveName, dialog.SaveDescription, dialog.SaveBody),
            successMessage: L.T("已保存。"),
            errorPrefix: L.T("保存失败："));
    }

    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        var skill = RowOf(sender!).Source;
        // Deletion runs immediately, with no confirmation step in this handler.
        await PerformAsync(
            action: () => _services.Backend.DeleteSkillAsync(skill.Id),
            successMessage: PageStatus.ForSkillDelete,
            errorPrefix: L.T("删除失败："));
    }

    private async void Toggle_Checked(object? sender, RoutedEventArgs e)
    {
        var skill = RowOf(sender!).Source;
        // This handler reads the checkbox after it has changed, so the value sent to the backend
        // is its new state.
        var nextValue = ((CheckBox)sender!).IsChecked == true;
        await PerformAsync(
            action: () => _services.Backend.SetSkillEnabledAsync(skill.Id, nextValue),
            successMessage: isEnabled => PageStatus.ForSkillEnabled(isEnabled, nextValue),
            errorPrefix: L.T("更新失败："));
    }

    /// <summary>Up / Down from the context menu share one body: update state with the new order,
    /// save it, and on failure toast and reload.</summary>
    private async Task MoveAsync(int customIndex, bool up)
    {
        var result = up ? _state.MoveCustomSkillUp(customIndex) : _state.MoveCustomSkillDown(customIndex);
        // A null result means the state produced no move, for example at the edge of the list, so
        // nothing is saved.
        if (result is null) return;
        // The new order is shown before the save finishes.
        SetState(_state with { Items = result.Items });
        try
        {
            await _services.Backend.ReorderSkillsAsync(result.Ids);
        }
        catch (Exception ex)
        {
            Toast(PageErrors.Describe(ex, L.T("保存失败：")), isError: true);
            // Reloading after a failed save restores the order the backend actually holds.
            await ReloadAsync();
        }
    }

    private async Task PerformAsync(Func<Task> action, string successMessage, string errorPrefix)
    {
        try
        {
            await action();
            Toast(successMessage);
        }
        catch (Exception ex)
        {
            Toast(PageErrors.Describe(ex, errorPrefix), isError: true);
        }
        // This reload runs after both success and failure, so the list always reflects the backend
        // afterwards.
        await ReloadAsync();
    }

    /// <summary>
    /// This overload differs only in passing the action's result to the success-message function.
    /// </summary>
    private async Task PerformAsync<T>(Func<Task<T>> action, Func<T, string> successMessage, string errorPrefix)
    {
        try
        {
            var result = await action();
            Toast(successMessage(result));
        }
        catch (Exception ex)
        {
            Toast(PageErrors.Describe(ex, errorPrefix), isError: true);
        }
        await ReloadAsync();
    }

    /// <summary>Skill list derived from <see cref="SkillsPageState"/>.</summary>
    private void Render()
    {
        PageFrame.Subtitle = _state.CountHeader;
        ErrorText.Text = _state.ErrorMessage ?? "";
        CreateButton.Visibility = VisibilityHelpers.ToVisibility(_state.ShowCreateSection);
        BuiltInSection.Visibility = VisibilityHelpers.ToVisibility(_state.ShowBuiltInSection);

        var customVisibility = VisibilityHelpers.ToVisibility(_state.IsEditing);
        // ToList turns each query into a fixed list, and every Render builds new row objects for
        // the current edit visibility.
        CustomSkillsList.ItemsSource = _state.CustomSkills.Select(skill => SkillRow.ForCustom(skill, customVisibility)).ToList();
        BuiltInSkillsList.ItemsSource = _state.BuiltInSkills.Select(SkillRow.ForBuiltIn).ToList();
        // ListContent decides which of the list, the error text and the empty view is shown.
        VisibilityHelpers.SetListVisibility(_state.ListContent, ListPanel, ErrorText, EmptyStateView, CustomSkillsList);
    }

    private void CatalogButton_Click(object sender, RoutedEventArgs e)
    {
        var fe = (FrameworkElement)sender;
        var row = (SkillRow)fe.DataContext;
        var dialog = BuiltInSkillDetailDialog.For(row.Source, Window.GetWindow(this));
        dialog.ShowDialog();
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        ShowItemMenu((FrameworkElement)sender);
    }

    private void RowButton_Click(object sender, RoutedEventArgs e)
    {
        // Skills that can be edited or deleted open the editor; any other skill opens the
        // read-only detail dialog.
        if (SkillsPageState.CanEditOrDelete(RowOf(sender).Source))
        {
            Edit_Click(sender, e);
            return;
        }
        CatalogButton_Click(sender, e);
    }

    /// <summary>Context menu for a row: built-in skills offer viewing; custom skills offer
    /// editing, enabling or disabling, moving and deleting.</summary>
    private void ShowItemMenu(FrameworkElement row)
    {
        var skillRow = RowOf(row);
        var source = skillRow.Source;
        var menu = new ContextMenu { PlacementTarget = row };

        // The choice depends on whether the skill's Id is in the current custom list, not on the
        // row type.
        if (!_state.CustomSkills.Any(it => it.Id == source.Id))
        {
            menu.Items.Add(ActionMenus.Item(L.T("查看"), "\uE890", () => CatalogButton_Click(row, new RoutedEventArgs()), false, true));
        }
        else
        {
            menu.Items.Add(ActionMenus.Item(L.T("编辑"), "\uE70F", () => Edit_Click(row, new RoutedEventArgs()), false, true));
            // The label and icon follow the current enabled flag, and the action requests the
            // opposite value.
            menu.Items.Add(ActionMenus.Item(skillRow.IsSkillEnabled ? L.T("停用") : L.T("启用"), skillRow.IsSkillEnabled ? "\uE769" : "\uE73E", async () =>
                await PerformAsync(
                    action: () => _services.Backend.SetSkillEnabledAsync(source.Id, !skillRow.IsSkillEnabled),
                    successMessage: isEnabled => PageStatus.ForSkillEnabled(isEnabled, !skillRow.IsSkillEnabled),
                    errorPrefix: L.T("更新失败：")), false, true));
            // The Any check above guarantees a match, so this index is never -1; it is fixed when
            // the menu is built.
            var customIndex = _state.CustomSkills.ToList().FindIndex(it => it.Id == source.Id);
            // The task is discarded because MoveAsync catches its own save errors, and CanMoveUp
            // and CanMoveDown decide whether these entries are enabled.
            menu.Items.Add(ActionMenus.Item(L.T("上移"), "\uE74A", () => _ = MoveAsync(customIndex, up: true), false, _state.CanMoveUp(customIndex)));
            menu.Items.Add(ActionMenus.Item(L.T("下移"), "\uE74B", () => _ = MoveAsync(customIndex, up: false), false, _state.CanMoveDown(customIndex)));
            menu.Items.Add(ActionMenus.Item(L.T("删除"), "\uE74D", () => Delete_Click(row, new RoutedEventArgs()), true, true));
        }

        ActionMenus.Open(menu);
    }

    private void Row_ContextMenu(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled stops any default menu, and the menu built by ShowItemMenu is
        // opened instead.
        e.Handled = true;
        ShowItemMenu((FrameworkElement)sender);
    }

    private static SkillRow RowOf(object sender)
    {
        // The cast throws if the sender is not a FrameworkElement whose DataContext is a SkillRow.
        return (SkillRow)((FrameworkElement)sender).DataContext;
    }
}
