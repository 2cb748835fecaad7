using System.Windows;
using Zendalin.Core.Ask;
using Zendalin.Core.Dictate;
using Zendalin.Core.Pages;

namespace Zendalin.App;

/// <summary>The "已复制" card: the result could not be typed into a field, so it waits here to be pasted by hand.</summary>
public sealed partial class CopiedResultWindow : Window
{
    private CopiedResultCardState? _card;

    public CopiedResultWindow()
    {
        InitializeComponent();
        OverlayWindows.KeepFocusElsewhere(this);
        CloseButton.ToolTip = CopiedResultCardState.CloseHint;
        CopyButton.ToolTip = CopiedResultCardState.CopyButtonHint;
        SizeChanged += (_, _) => Place();
    }

    public void Apply(DictateSessionState state)
        => Present(CopiedResultCardState.From(state), CopiedResultCardState.ShouldDismiss(state));

    public void Apply(AskSessionState state)
        => Present(CopiedResultCardState.From(state), CopiedResultCardState.ShouldDismiss(state));

    /// <summary>Escape closes the card when it is up.</summary>
    public bool HandleEscapeIfActive()
    {
        // Returns false when hidden, so the caller can handle Escape elsewhere.
        if (!IsVisible) return false;
        Dismiss();
        return true;
    }

    /// <summary>
    /// A null card hides the window only when the state says to dismiss. Otherwise the shown card
    /// stays as it is.
    /// </summary>
    private void Present(CopiedResultCardState? card, bool dismiss)
    {
        if (card is null)
        {
            if (dismiss) Dismiss();
            return;
        }

        // Writes the clipboard only when the card differs from the one shown. Reapplying the same
        // state then does not overwrite something copied since. Clipboard failures are ignored.
        if (card.IsPlainCopy && card != _card)
        {
            try { Clipboard.SetText(card.Text); }
            catch (Exception) { }
        }
        _card = card;
        HeadingText.Text = card.Heading;
        DetailText.Text = card.Detail ?? "";
        DetailText.Visibility = (card.Detail is not null).ToVisibility();
        BodyText.Text = card.Text;
        SourcesText.Text = card.SourcesLine ?? "";
        SourcesText.ToolTip = card.SourcesDetail;
        SourcesText.Visibility = (card.SourcesLine is not null).ToVisibility();
        CopyButton.Content = CopiedResultCardState.CopyButtonTitle;
        // Copy stays disabled while the text is still generating.
        CopyButton.IsEnabled = !card.IsGenerating;
        if (!IsVisible)
        {
            Show();
        }
        Place();
    }

    private void Dismiss()
    {
        _card = null;
        Hide();
    }

    private void Place()
    {
        Rect work = SystemParameters.WorkArea;
        Left = work.Left + (work.Width - ActualWidth) / 2;
        // Centred horizontally, with the bottom edge 96 units above the work area's bottom. It
        // runs again on every size change.
        Top = work.Bottom - ActualHeight - 96;
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        if (_card is not { } card) return;
        try
        {
            Clipboard.SetText(card.Text);
            CopyButton.Content = CopiedResultCardState.CopiedButtonTitle;
        }
        catch (Exception) { }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Dismiss();
}
