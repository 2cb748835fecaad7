using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

/// <summary>
/// Manage page that lists the curated facts about the user, with an edit mode and
/// create / update / delete actions. What to display comes from the core
/// <see cref="MemoriesPageState"/>.
/// </summary>
public partial class MemoriesPage : System.Windows.Controls.UserControl
{
    private readonly AppServices _services = AppServices.Shared;
    /// <summary>
    /// Starts with no items, so the first Render has something to draw before the Loaded reload
    /// replaces it.
    /// </summary>
    private MemoriesPageState _state = new(
        System.Array.Empty<UserMemory>(), true, null, false);

    /// <summary>Builds the page with its static chrome text and loads the list once shown.</summary>
    public MemoriesPage()
    {
        InitializeComponent();

        Shell.PageTitle = MemoriesPageState.Title;
        Shell.BackTitle = ShellState.Title(ShellItem.Account);
        Shell.BackClick += (_, _) =>
            (Window.GetWindow(this) as MainWindow)?.SelectPage(ShellItem.Account);
        LoadingText.Text = "加载中…";
        EmptyBlock.Text = "还没添加任何记忆";
        FooterTextBlock.Text = "Zendalin 会一直记住这些关于你的事实(身份、人物、地点、背景)，听写和随心问时自动应用。";
        CreateButton.Content = "新建记忆";
        BrushHelpers.ApplyTextTone(ErrorBlock, true);

        // Rendered once here so the controls show the initial state instead of their markup
        // defaults until the first load finishes.
        Render();
        // Loaded is raised each time the control re-enters the visual tree, so every visit to the
        // page reloads the list.
        Loaded += OnPageShown;
    }

    private async void OnPageShown(object sender, RoutedEventArgs e) =>
        await ReloadAsync();

    /// <summary>Renders the current view state by delegating status, counts and visibility to the core.</summary>
    private void Render()
    {
        Shell.Subtitle = L.T("共 {0} 条", _state.Items.Count);
        EditButton.Content = _state.EditButtonTitle;
        EditButton.IsEnabled = _state.IsEditButtonEnabled;
        ErrorBlock.Text = _state.ErrorMessage ?? "";
        CreateSection.Visibility = VisibilityHelpers.ToVisibility(_state.ShowCreateSection);

        Visibility deleteVisibility = VisibilityHelpers.ToVisibility(_state.IsEditing);
        ItemsList.ItemsSource = _state.Items
            .Select(m => MemoryRow.From(m, deleteVisibility))
            .ToList();

        VisibilityHelpers.SetListVisibility(_state.ListContent, LoadingBlock, ErrorBlock, EmptyBlock, ItemsBlock);
    }

    /// <summary>Replaces the view state and re-renders, marshalling to the UI thread from backend callbacks.</summary>
    private void SetState(MemoriesPageState next)
    {
        // Backend continuations may resume off the UI thread. Invoke is synchronous, so the state
        // is already replaced when SetState returns, and a call made on the UI thread runs inline.
        Dispatcher.Invoke(() =>
        {
            _state = next;
            Render();
        });
    }

    /// <summary>Shows transient status text, marshalling to the UI thread.</summary>
    private void SetStatus(string text)
    {
        Dispatcher.Invoke(() => StatusText.Text = text);
    }

    /// <summary>
    /// Loads the memories and reduces the outcome to the core state. A failure is
    /// described by the core and shown as the error message.
    /// </summary>
    private async Task ReloadAsync()
    {
        // Clears any earlier error but keeps the current Items, so the previous list stays
        // available while the reload runs.
        SetState(_state with { IsLoading = true, ErrorMessage = null });
        try
        {
            IReadOnlyList<UserMemory> items = await _services.Backend.GetMemoriesAsync();
            SetState(_state with { Items = items, IsLoading = false, ErrorMessage = null });
        }
        catch (Exception ex)
        {
            // On failure Items keeps whatever the last successful load returned; only the error
            // and loading flag change.
            SetState(_state with { IsLoading = false, ErrorMessage = PageErrors.Describe(ex, "加载失败：") });
        }
    }

    /// <summary>
    /// Runs one backend mutation, reports success or the described failure, and then reloads in
    /// both cases, so the list always reflects the server afterwards.
    /// </summary>
    private async Task SubmitAsync(Func<Task> call, string successStatus, string failurePrefix)
    {
        try
        {
            await call();
            SetStatus(successStatus);
        }
        catch (Exception ex)
        {
            SetStatus(PageErrors.Describe(ex, failurePrefix));
        }
        await ReloadAsync();
    }

    private void EditModeClicked(object sender, RoutedEventArgs e)
    {
        SetState(_state with { IsEditing = !_state.IsEditing });
    }

    private async void CreateClicked(object sender, RoutedEventArgs e)
    {
        var dialog = MemoryEditorDialog.ForCreate(Window.GetWindow(this));
        // A cancelled or closed dialog sends nothing and skips the reload.
        if (dialog.ShowDialog() != true) return;

        await SubmitAsync(() => _services.Backend.AddMemoryAsync(dialog.SaveValue), "已添加。", "添加失败：");
    }

    private async void EditItemClicked(object sender, RoutedEventArgs e)
    {
        MemoryRow row = RowOf(sender);
        var dialog = MemoryEditorDialog.ForEdit(row.Content, Window.GetWindow(this));
        if (dialog.ShowDialog() != true) return;

        // The row is captured before the dialog opens, so the update targets that Id even if the
        // list is reloaded while the dialog is up.
        await SubmitAsync(() => _services.Backend.UpdateMemoryAsync(row.Id, dialog.SaveValue), "已保存。", "保存失败：");
    }

    private async void DeleteItemClicked(object sender, RoutedEventArgs e)
    {
        MemoryRow row = RowOf(sender);
        try
        {
            bool deleted = await _services.Backend.DeleteMemoryAsync(row.Id);
            // The backend's boolean result is turned into status text by the core, so a delete
            // that removed nothing still reports something.
            SetStatus(PageStatus.ForMemoryDelete(deleted));
        }
        catch (Exception ex)
        {
            SetStatus(PageErrors.Describe(ex, "删除失败："));
        }
        await ReloadAsync();
    }

    // The delegate's `object sender` is the clicked Button, whose DataContext is the row.
    private static MemoryRow RowOf(object sender) => (MemoryRow)((FrameworkElement)sender).DataContext;
}
