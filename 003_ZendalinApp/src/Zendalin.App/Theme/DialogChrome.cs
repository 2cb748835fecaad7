using System.Windows;

namespace Zendalin.App.Theme;

// 对话框外框：ShowsTitle 为 true 时，DialogWindowStyle 在标题栏显示窗口标题
public static class DialogChrome
{
    public static readonly DependencyProperty ShowsTitleProperty = DependencyProperty.RegisterAttached(
        "ShowsTitle", typeof(bool), typeof(DialogChrome), new FrameworkPropertyMetadata(false));

    public static bool GetShowsTitle(DependencyObject element) => (bool)element.GetValue(ShowsTitleProperty);

    public static void SetShowsTitle(DependencyObject element, bool value) => element.SetValue(ShowsTitleProperty, value);
}
