using System.Windows;
using Zendalin.Core.Ask;
using Zendalin.Core.Pages;

namespace Zendalin.App;

/// <summary>Ask's "选一条" bar: one row per candidate; picking one delivers it.</summary>
public sealed partial class VariantsWindow : Window
{
    public VariantsWindow()
    {
        InitializeComponent();
        OverlayWindows.KeepFocusElsewhere(this);
        TitleText.Text = VariantsPanelState.Title;
        SizeChanged += (_, _) => Place();
    }

    public event Action<int>? VariantChosen;

    public event Action? Dismissed;

    public void Apply(AskSessionState state)
    {
        VariantsPanelState panel = new(state.Variants);
        if (state.Stage != AskStage.AwaitingChoice || !panel.ShouldShow)
        {
            Hide();
            return;
        }

        RowsList.ItemsSource = panel.Rows;
        if (!IsVisible)
        {
            Show();
        }
        Place();
    }

    /// <summary>Escape dismisses the bar when it is up.</summary>
    public bool HandleEscapeIfActive()
    {
        if (!IsVisible) return false;
        Hide();
        Dismissed?.Invoke();
        return true;
    }

    private void Place()
    {
        Rect work = SystemParameters.WorkArea;
        Left = work.Left + (work.Width - ActualWidth) / 2;
        Top = work.Bottom - ActualHeight - 96;
    }

    private void OnRowClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not VariantRow row) return;
        Hide();
        VariantChosen?.Invoke(row.Index);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Hide();
        Dismissed?.Invoke();
    }
}
