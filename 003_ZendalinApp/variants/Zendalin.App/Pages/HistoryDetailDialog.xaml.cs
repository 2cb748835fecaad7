/*
 * Fills a window from one InteractionLog: the constructor sets title, local timestamp, detail
 * text, copy label and failure badge, and callers build it through For with an owner window. Copy
 * puts the log's best text on the clipboard and relabels the button.
 */
using System;
using System.Windows;
using Zendalin.Core.History;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// Shows one logged interaction in full, with a button that copies its text.
/// </summary>
public partial class HistoryDetailDialog : Window
{
    private readonly InteractionLog log;

    private HistoryDetailDialog(InteractionLog log, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        this.log = log;

        Title = log.DisplayTitle;
        titleBlock.Text = log.DisplayTitle;
        // CreatedAt is read as Unix milliseconds and shown in local time, to the minute.
        timestampBlock.Text = DateTimeOffset.FromUnixTimeMilliseconds(log.CreatedAt).ToLocalTime().
            ToString("yyyy-MM-dd HH:mm");
        detailBox.Text = HistoryPageState.DetailText(log);
        copyButton.Content = HistoryPageState.CopyButtonTitle;
        failureBadge.Visibility = VisibilityHelpers.ToVisibility(log.IsFailed);
    }

    public static HistoryDetailDialog For(InteractionLog log, Window owner)
    {
        return new HistoryDetailDialog(log, owner);
    }

    private void Copy(object Sender, RoutedEventArgs Event)
    {
        string text = HistoryPageState.BestText(log);
        // Null or empty text leaves both the clipboard and the button label untouched.
        if ( string.IsNullOrEmpty(text) )
        {
            return;
        }

        try
        {
            // Any clipboard exception is swallowed, so the label only changes after SetText
            // succeeds.
            Clipboard.SetText(text);
            copyButton.Content = HistoryPageState.CopiedToast;
        }
        catch ( Exception ) { }
    }
}
