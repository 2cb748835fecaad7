/*
 * Provides a shared modal dialog with a title and optional message, in two modes. Ask returns
 * whether the confirm button was pressed, styling it as dangerous on request. Inform shows a
 * single OK button and returns nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// 通用确认 / 提示弹窗，两种变体：
/// - `Ask` ：确认（取消 / 主按钮），危险操作的主按钮为红色（destructive）；
/// - `Inform` ：提示（隐藏取消，单按钮「好」）。
/// </summary>
public partial class ConfirmDialog : Window
{
    private ConfirmDialog(Window owner, string title, string message)
    {
        InitializeComponent();
        // A hidden or null owner is not attached. Such dialogs center on the screen instead.
        if (owner != null && owner.IsVisible)
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        base.Title = title;
        titleText.Text = title;
        messageText.Text = message;
        // An empty or null message collapses its text block.
        messageText.Visibility = VisibilityHelpers.ToVisibility(!string.IsNullOrEmpty(message));
    }

    /// <summary>
    /// 确认弹窗：点主按钮返回 true，否则返回 false。
    /// </summary>
    public static bool Ask(Window owner, string title, string message, string confirmTitle, bool destructive = false)
    {
        ConfirmDialog dlg = new ConfirmDialog(owner, title, message);
        dlg.cancelButton.Content = L.T("取消");
        dlg.confirmButton.Content = confirmTitle;
        // The style is looked up by resource key, choosing the danger style only when destructive
        // is true.
        dlg.confirmButton.Style = (Style)dlg.FindResource(destructive ? "DangerFilledButtonStyle" : "PrimaryButtonStyle");
        dlg.Loaded += delegate
        {
            // Cancel gets initial focus, so a keyboard press does not confirm by accident.
            dlg.cancelButton.Focus();
        };
        // Closing the window or pressing cancel gives false or null, and both read as false.
        return dlg.ShowDialog() == true;
    }

    /// <summary>
    /// 提示弹窗：仅一个「好」按钮。
    /// </summary>
    public static void Inform(Window owner, string title, string message)
    {
        ConfirmDialog confirmDialog = new ConfirmDialog(owner, title, message);
        confirmDialog.cancelButton.Visibility = Visibility.Collapsed;
        confirmDialog.confirmButton.Content = L.T("好");
        confirmDialog.confirmButton.Style = (Style)confirmDialog.FindResource("PrimaryButtonStyle");
        // IsCancel lets Esc close the dialog through its only visible button.
        confirmDialog.confirmButton.IsCancel = true;
        confirmDialog.confirmButton.Margin = new Thickness(0.0);
        confirmDialog.Loaded += delegate
        {
            confirmDialog.confirmButton.Focus();
        };
        confirmDialog.ShowDialog();
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal dialog with true.
        DialogResult = true;
    }
}
