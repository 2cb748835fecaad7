/*
 * Shows a modal dialog for renaming a knowledge item, then reads the whole knowledge list from the
 * backend again, swaps in the renamed copy of the matching item and writes the full list back.
 * Save is enabled only while KnowledgeTitleEdit.ValidTitle returns non-null. Cancelling, a missing
 * item or a rejected title all return null. Backend failures are shown to the user and also return
 * null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Zendalin.App;
using Zendalin.App.Pages;
using Zendalin.App.Theme;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App;

internal static class KnowledgeTitleEditor
{
    // 编辑条目标题：轻量输入框，保存即改名
    public static async Task<KnowledgeItem?> EditTitleAsync(KnowledgeItem item, Window owner)
    {
        var dialog = new Window { Title = L.T("编辑标题"), Owner = owner, Width = 420,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        dialog.Style = (Style)Application.Current.FindResource("DialogWindowStyle");
        DialogChrome.SetShowsTitle(dialog, true);
        var titleBox = new TextBox { Text = item.Title, Margin = new Thickness(0,0,0,16) };
        AutomationProperties.SetName(titleBox, L.T("标题"));
        var saveButton = new Button { Content = L.T("保存"), Margin = new Thickness(8,0,0,0), Style = (Style)Application.Current.FindResource("PrimaryButtonStyle") };
        var cancelButton = new Button { Content = L.T("取消"), IsCancel = true };
        // This is evaluated once before the handler is attached, so a pre-filled title that is
        // already invalid starts with Save disabled.
        saveButton.IsEnabled = KnowledgeTitleEdit.ValidTitle(titleBox.Text) != null;
        titleBox.TextChanged += (_, _) => saveButton.IsEnabled = KnowledgeTitleEdit.ValidTitle(titleBox.Text) != null;
        // Setting DialogResult closes the modal window. Cancel and Esc go through IsCancel
        // instead.
        saveButton.Click += (_, _) => { dialog.DialogResult = true; };
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(saveButton);
        var body = new StackPanel { Margin = new Thickness(20,16,20,20) };
        body.Children.Add(titleBox);
        body.Children.Add(buttonRow);
        dialog.Content = body;
        dialog.Loaded += (_, _) => { titleBox.Focus(); titleBox.SelectAll(); };
        // ShowDialog blocks until the window closes. Any result other than true returns null
        // before the backend is contacted.
        if (dialog.ShowDialog() != true) return null;
        try
        {
            // The list is fetched fresh rather than built from the passed item, so the rename is
            // applied to the item's current backend state.
            var items = await AppServices.Shared.Backend.GetKnowledgeAsync();
            var current = items.FirstOrDefault(i => i.Id == item.Id);
            // The item may have been removed since the dialog opened, or Apply may reject the
            // text. Either case returns null and nothing is written.
            if (current is null || KnowledgeTitleEdit.Apply(current, titleBox.Text) is not { } updated) return null;
            // The whole list is written back with only the entry whose Id matches replaced. The
            // caller receives the item as the backend returned it.
            var saved = await AppServices.Shared.Backend.PutKnowledgeAsync(items.Select(i => i.Id == item.Id ? updated : i).ToList());
            return saved.FirstOrDefault(i => i.Id == item.Id);
        }
        catch (Exception ex)
        {
            // Both the fetch and the put failing end up here.
            ConfirmDialog.Inform(owner, L.T("编辑标题"), KnowledgePageState.ItemActionFailureText(ex));
            return null;
        }
    }
}
