using System.Windows;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

/// <summary>
/// 新增/编辑词语的弹窗。
/// </summary>
public partial class PhraseEditorDialog : Window
{
    /// <summary>
    /// Placeholder only; the constructor replaces it before any text is set.
    /// </summary>
    private PhraseEditorState _state = PhraseEditorState.ForCreate(null);

    private PhraseEditorDialog(PhraseEditorState state, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        // Assigned before the inputs get their text, because those assignments raise OnNameChanged
        // and OnBodyChanged, which build on _state.
        _state = state;
        NamePlaceholderText.Text = PhraseEditorState.NamePlaceholder;
        NameHeaderText.Text = PhraseEditorState.NameSectionHeader;
        NameFooterText.Text = PhraseEditorState.NameFooterText;
        BodyHeaderText.Text = PhraseEditorState.BodySectionHeader;
        CancelButton.Content = PhraseEditorState.CancelButtonTitle;
        SaveButton.Content = PhraseEditorState.SaveButtonTitle;
        // Each handler updates only its own field, so setting name then body leaves both in the
        // state.
        NameInput.Text = state.Name;
        BodyInput.Text = state.Body;
        ApplyState();

        Loaded += (_, _) =>
        {
            NameInput.Focus();
            NameInput.CaretIndex = NameInput.Text.Length;
        };
    }

    /// <summary>
    /// Built from the state at the time it is read; callers read it after ShowDialog returns true.
    /// </summary>
    public ServerPhrase Result => _state.Build();

    public static PhraseEditorDialog ForCreate(Window owner) => new(PhraseEditorState.ForCreate(null), owner);

    public static PhraseEditorDialog ForEdit(ServerPhrase phrase, Window owner) =>
        new(PhraseEditorState.ForEdit(phrase), owner);

    /// <summary>
    /// Also raised when the constructor sets the initial text, so the over-limit indicators
    /// reflect the state the dialog opens with, not just keystrokes.
    /// </summary>
    private void OnNameChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _state = _state with { Name = NameInput.Text };
        ApplyState();
    }

    private void OnBodyChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _state = _state with { Body = BodyInput.Text };
        ApplyState();
    }

    /// <summary>
    /// The save gate, the placeholder hint, and the two independent over-limit indicators all
    /// recompute from the shared state.
    /// </summary>
    private void ApplyState()
    {
        Title = _state.Title;
        SaveButton.IsEnabled = _state.CanSave;
        // The name row has a placeholder and counter; the body shows only a counter and its
        // over-limit tone.
        RowStateHelpers.ApplyRowState (
            NamePlaceholderText, NameCounter,
            _state.ShowNamePlaceholder, _state.NameCounterText, _state.IsNameOverLimit);
        BodyCounter.Text = _state.BodyCounterText;
        BrushHelpers.ApplyTextTone (BodyCounter, _state.IsBodyOverLimit);
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
