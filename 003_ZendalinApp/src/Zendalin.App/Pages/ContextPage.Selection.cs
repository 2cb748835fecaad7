using System.Windows;
using System.Windows.Controls;
using Zendalin.App.Controls;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;
using Zendalin.Net;

namespace Zendalin.App.Pages;

/// <summary>
/// The context-content pane on the management page: the merged dictionary terms, the phrases, the knowledge
/// items and the cloud clipboard clips, each with row selection and search.
/// </summary>
public partial class ContextPage : UserControl
{
    /// <summary>Select or clear one cloud clipboard clip from its row checkbox.</summary>
    private void ToggleClipboardRow(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ClipboardRow row)
        {
            return;
        }

        clipboardSelection.Toggle(row.Id, ClipboardKeys());
        // Clipboard changes redraw only the clipboard list. Phrase and knowledge changes redraw
        // everything.
        RenderClipboard();
    }

    private void SelectAllClipboardRows(object sender, RoutedEventArgs e)
    {
        clipboardSelection.SelectAll(ClipboardKeys());
        RenderClipboard();
    }

    private void ClearClipboardSelection(object sender, RoutedEventArgs e)
    {
        clipboardSelection.Clear();
        RenderClipboard();
    }

    /// <summary>Select or clear one learning-phrase source from its row checkbox.</summary>
    private void TogglePhraseRow(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PhraseRow row)
        {
            return;
        }

        phraseSelection.Toggle(row.Source.Id, PhraseKeys());
        RenderAll();
    }

    private void SelectAllPhraseRows(object sender, RoutedEventArgs e)
    {
        phraseSelection.SelectAll(PhraseKeys());
        RenderAll();
    }

    private void ClearPhraseSelection(object sender, RoutedEventArgs e)
    {
        phraseSelection.Clear();
        RenderAll();
    }

    /// <summary>Select or clear one current knowledge item from its row checkbox.</summary>
    private void ToggleKnowledgeRow(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not KnowledgeRow row)
        {
            return;
        }

        knowledgeSelection.Toggle(row.Id, KnowledgeKeys());
        RenderAll();
    }

    private void SelectAllKnowledgeRows(object sender, RoutedEventArgs e)
    {
        knowledgeSelection.SelectAll(KnowledgeKeys());
        RenderAll();
    }

    private void ClearKnowledgeSelection(object sender, RoutedEventArgs e)
    {
        knowledgeSelection.Clear();
        RenderAll();
    }

    /// <summary>Hand a click on to the clipboard handler with the element that was actually clicked.</summary>
    private void ForwardClipboardOpen(object sender, RoutedEventArgs e)
    {
        // OriginalSource is the element actually clicked, so the handler reads its DataContext
        // rather than the container's.
        OnClipboardClick(e.OriginalSource, e);
    }

    /// <summary>Hand a click on to the phrase row handler with the element that was actually clicked.</summary>
    private void ForwardPhraseOpen(object sender, RoutedEventArgs e)
    {
        OnPhraseRowClick(e.OriginalSource, e);
    }

    /// <summary>Take over the current knowledge cap; reload once the knowledge tab becomes the active one.</summary>
    private void ApplyKnowledgeCap()
    {
        // While suspended, the cap is not taken over.
        if (isSuspended)
        {
            return;
        }

        knowledgeState = knowledgeState with { Cap = services.Entitlements.KnowledgeCap };
        // The mode is read before RenderAll because rendering can change it. The reload runs only
        // on the transition into Knowledge.
        var previousMode = tabState.Mode;
        RenderAll();
        if (previousMode != ContextMode.Knowledge && tabState.Mode == ContextMode.Knowledge)
        {
            ReloadActiveAsync(false);
        }
    }

    /// <summary>Re-read the active snapshots fresh unless the page is suspended.</summary>
    private void ReloadFresh()
    {
        if (!isSuspended)
        {
            ReloadActiveAsync(true);
        }
    }

    private bool MatchesClipboardSearch(CloudClipItem item)
    {
        // Clips are matched on their text alone.
        return ContextSearch.Matches(ClipboardSearchBox.Text, new[] { item.Text });
    }

    private bool MatchesPhraseSearch((ServerPhrase, int) entry)
    {
        return ContextSearch.Matches(entry.Item1, PhraseSearchBox.Text);
    }

    private bool MatchesKnowledgeSearch((KnowledgeItem, int) entry)
    {
        return ContextSearch.Matches(entry.Item1, KnowledgeSearchBox.Text);
    }

    /// <summary>Narrow the dictionary list; resets the dictionary selection.</summary>
    private void ApplyDictionaryFilter(object sender, RoutedEventArgs e)
    {
        // The filter comes from the sender's Tag. Senders without a DictionaryFilter are ignored.
        if (((FrameworkElement)sender).Tag is not DictionaryFilter filter)
        {
            return;
        }

        // Cleared because the new filter can hide selected terms.
        dictionarySelection.Clear();
        RenderDictionary(dictionaryState with { Filter = filter }, true);
    }

}
