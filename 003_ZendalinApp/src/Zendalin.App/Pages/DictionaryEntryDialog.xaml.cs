/*
 * Lets the user type one dictionary entry in a modal window. Every keystroke replaces the
 * immutable editor state, and the save button, its label and the placeholder are refreshed from
 * that state; the caller reads SaveValue after the dialog closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages
{
    /// <summary>
    /// 辞書語句を 1 件追加するダイアログ。
    /// </summary>
    public partial class DictionaryEntryDialog : Window
    {
        /// <summary>
        /// The state starts with empty text, so the save button and placeholder begin in their
        /// empty-field form.
        /// </summary>
        private DictionaryEntryEditorState editorState = new("");

        private DictionaryEntryDialog(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            PlaceholderText.Text = DictionaryEntryEditorState.FieldPlaceholder;
            CancelButton.Content = DictionaryEntryEditorState.CancelButtonTitle;
            BulkHintText.Text = DictionaryEntryEditorState.BulkHint;
            Title = DictionaryEntryEditorState.Title;
            RefreshSaveButton();
            // Focus is moved to the text box only once the window has loaded.
            Loaded += (_, _) => EntryTextBox.Focus();
        }

        public string SaveValue => editorState.SaveValue;

        public static DictionaryEntryDialog ForCreate(Window owner)
            => new(owner);

        private void OnEntryChanged(object sender, TextChangedEventArgs e)
        {
            editorState = editorState with { Text = EntryTextBox.Text };
            RefreshSaveButton();
        }

        private void RefreshSaveButton()
        {
            SaveButton.IsEnabled = editorState.CanSave;
            SaveButton.Content = editorState.SaveButtonText;
            PlaceholderText.Visibility = VisibilityHelpers.ToVisibility(editorState.ShowPlaceholder);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true closes the modal window, and ShowDialog returns true to
            // the caller.
            DialogResult = true;
        }
    }
}
