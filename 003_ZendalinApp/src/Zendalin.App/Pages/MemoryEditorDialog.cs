/*
 * Code-behind for a memo editor window driven by a MemoryEditorState. Each text change replaces
 * the state through WithText, and UpdateView copies its title, save label, enabled flag,
 * placeholder and counter onto the controls. Instances are made only through ForCreate or ForEdit.
 * After ShowDialog returns true, the caller reads SaveValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zendalin.App.Pages;

// 备忘/长期记忆编辑对话框
public partial class MemoryEditorDialog : Window
{
    private Core.Pages.MemoryEditorState state = Core.Pages.MemoryEditorState.ForCreate();

    private MemoryEditorDialog(Core.Pages.MemoryEditorState state, Window? owner)
    {
        InitializeComponent();
        Owner = owner;
        this.state = state;
        FooterBlock.Text = Core.Pages.MemoryEditorState.FooterText;
        PlaceholderBlock.Text = Core.Pages.MemoryEditorState.PlaceholderText;
        CancelButton.Content = Core.Pages.MemoryEditorState.CancelButtonTitle;
        EditorBox.Text = state.Text;
        // UpdateView is called explicitly here, so the controls match the initial state before any
        // typing.
        UpdateView();
        // Places the caret after the existing text so an edited memo continues at its end.
        Loaded += (_, _) => { EditorBox.Focus(); EditorBox.CaretIndex = EditorBox.Text.Length; };
    }

    /// <summary>
    /// Reflects the latest state, so it holds the typed text only after the user saved.
    /// </summary>
    public string SaveValue => state.SaveValue;

    public static MemoryEditorDialog ForCreate(Window? owner) => new(Core.Pages.MemoryEditorState.ForCreate(), owner);

    public static MemoryEditorDialog ForEdit(string initial, Window? owner) => new(Core.Pages.MemoryEditorState.ForEdit(initial), owner);

    private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        state = state.WithText(EditorBox.Text);
        UpdateView();
    }

    private void UpdateView()
    {
        Title = state.Title;
        SaveButton.Content = state.SaveButtonTitle;
        SaveButton.IsEnabled = state.CanSave;
        // The placeholder visibility, counter text and over-limit styling all come from the same
        // state snapshot.
        RowStateHelpers.ApplyRowState(PlaceholderBlock, CounterBlock, state.ShowPlaceholder, state.CounterText, state.IsOverLimit);
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e) => DialogResult = true;
}
