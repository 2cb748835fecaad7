/*
 * Edits or deletes one existing dictionary entry in a modal window. The text box feeds an
 * immutable edit state, and Render copies that state's save permission, placeholder and error text
 * onto the controls. Saving closes the window only when the state allows it after a save attempt;
 * deleting always closes it, with DeleteRequested set. Both paths end with a true DialogResult, so
 * the caller must check DeleteRequested before using EntriesToSubmit.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages
{
    /// <summary>
    /// 辞書語句 1 件の編集・削除ダイアログ。
    /// </summary>
    public partial class DictionaryEntryEditDialog : Window
    {
        private DictionaryEntryEditState editState;

        private DictionaryEntryEditDialog(DictionaryEntryEditState state, Window owner)
        {
            // The state is assigned before the controls are created and before the text box is
            // filled, so a TextChanged raised by setting Text has a state to build on.
            editState = state;
            InitializeComponent();
            Owner = owner;
            Title = DictionaryEntryEditState.Title;
            PlaceholderText.Text = DictionaryEntryEditState.FieldPlaceholder;
            CancelButton.Content = DictionaryEntryEditState.CancelButtonTitle;
            SaveButton.Content = DictionaryEntryEditState.SaveButtonTitle;
            DeleteButton.Content = DictionaryEntryEditState.DeleteButtonTitle;
            EntryTextBox.MaxLength = DictionaryEntryEditState.MaxChars;
            EntryTextBox.Text = state.Text;
            Render();
            Loaded += OnLoaded;
        }

        /// 保存時に送信する語句
        public IReadOnlyList<string> EntriesToSubmit => editState.EntriesToSubmit;

        /// 削除が要求されたか
        public bool DeleteRequested { get; private set; }

        public static DictionaryEntryEditDialog For(DictionaryEntryEditState state, Window owner)
            => new(state, owner);

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Each change produces a new state from the full current text, which Render then
            // applies.
            editState = editState.WithText(EntryTextBox.Text);
            Render();
        }

        private void Render()
        {
            SaveButton.IsEnabled = editState.CanSave;
            PlaceholderText.Visibility = VisibilityHelpers.ToVisibility(editState.ShowPlaceholder);
            // A null ErrorText clears the message and also hides the block.
            ErrorTextBlock.Text = editState.ErrorText ?? "";
            ErrorTextBlock.Visibility = VisibilityHelpers.ToVisibility(editState.ErrorText is not null);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // The save attempt may add an error message to the state, and Render shows it before
            // the close check, so a rejected save keeps the window open with the error visible.
            editState = editState.SaveAttempted();
            Render();
            if (editState.ClosesOnSave)
            {
                DialogResult = true;
            }
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            // The flag is set before DialogResult, since setting DialogResult closes the window
            // and the caller then reads the flag.
            DeleteRequested = true;
            DialogResult = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            EntryTextBox.Focus();
            // The caret goes to the end of the existing text so typing continues after it.
            EntryTextBox.CaretIndex = EntryTextBox.Text.Length;
        }
    }
}
