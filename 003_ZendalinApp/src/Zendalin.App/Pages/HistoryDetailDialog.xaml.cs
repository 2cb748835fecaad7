using System;
using System.Windows;
using Zendalin.App;
using Zendalin.Core.History;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// A smaller window for just one past interaction.
///
/// Shows the title, the local time and the full detail text, with a copy button.
/// The report button is only visible when a report handler is passed in.
/// </summary>
public partial class HistoryDetailDialog : Window
{
    private readonly InteractionLog _log;
    private readonly Action<InteractionLog>? _onReport;

    private HistoryDetailDialog(InteractionLog log, Window owner, Action<InteractionLog>? onReport)
    {
        InitializeComponent();
        Owner = owner;
        _log = log;

        Title = log.DisplayTitle;

        titleText.Text = log.DisplayTitle;
        var localTime = DateTimeOffset.FromUnixTimeMilliseconds(log.CreatedAt).ToLocalTime();
        timeText.Text = localTime.ToString("yyyy-MM-dd HH:mm");
        detailBox.Text = HistoryPageState.DetailText(log);
        copyButton.Content = HistoryPageState.CopyButtonTitle;

        // The failure banner shows only for failed interactions.
        failedBorder.Visibility = log.IsFailed.ToVisibility();

        _onReport = onReport;
        // No handler means no report button, so Report_Click never runs without one.
        reportButton.Visibility = (onReport is not null).ToVisibility();
    }

    public static HistoryDetailDialog For(
        InteractionLog log,
        Window owner,
        Action<InteractionLog>? onReport = null) =>
        new(log, owner, onReport);

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        // This window closes first, so whatever the handler opens does not stack over it.
        Close();
        _onReport?.Invoke(_log);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var text = HistoryPageState.BestText(_log);
        // Nothing to copy leaves the clipboard and the button label untouched.
        if (string.IsNullOrEmpty(text)) return;

        try
        {
            Clipboard.SetText(text);
            // The label switches only after the clipboard accepted the text.
            copyButton.Content = HistoryPageState.CopiedToast;
        }
        catch
        {
            // Don't turn "clipboard busy" into a crash while reading history.
        }
    }
}
