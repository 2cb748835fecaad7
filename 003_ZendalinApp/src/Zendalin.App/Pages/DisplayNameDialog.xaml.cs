using System.Windows;
using System.Windows.Controls;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// Presents the <see cref="DisplayNameEditorState"/> for editing the profile display name,
/// shown as a modal dialog. The editorial logic lives in core; this view renders it and
/// collects the user's intent.
/// </summary>
public partial class DisplayNameDialog : Window
{
    /// <summary>
    /// Initial value keeps the field non-null until the constructor replaces it.
    /// </summary>
    private DisplayNameEditorState _state = DisplayNameEditorState.ForEdit(null);

    private DisplayNameDialog(DisplayNameEditorState state, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        // Set before NameBox.Text is assigned, since that assignment can raise NameChanged, which
        // copies from _state.
        _state = state;
        Title = "修改显示名";
        HeaderText.Text = "修改显示名";
        FooterTextBlock.Text = "1–30 字，将显示在账号页身份卡。";
        PlaceholderBlock.Text = "昵称";
        CancelButton.Content = "取消";
        SaveButton.Content = "保存";
        NameBox.Text = state.Name;
        Render();
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.CaretIndex = NameBox.Text.Length;
        };
    }

    /// <summary>The trimmed display name the user saved.</summary>
    public string SaveValue => _state.TrimmedName;

    /// <summary>Shows the dialog for editing the current display name.</summary>
    public static DisplayNameDialog ForEdit(string? current, Window owner) =>
        new(DisplayNameEditorState.ForEdit(current), owner);

    private void NameChanged(object sender, TextChangedEventArgs e)
    {
        _state = _state with { Name = NameBox.Text };
        Render();
    }

    private void Render()
    {
        SaveButton.IsEnabled = _state.CanSave;
        // Placeholder visibility, counter text and over-limit styling all come from the state.
        RowStateHelpers.ApplyRowState(PlaceholderBlock, CounterBlock, _state.ShowPlaceholder, _state.CounterText, _state.IsOverLimit);
    }

    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
