/*
 * Handles the enable switch on knowledge list rows and defines the row objects that the context
 * page's dictionary, clipboard, phrase and knowledge lists bind to. The toggle handler updates the
 * list optimistically, asks the backend to confirm, and then either adopts the confirmed value or
 * restores the previous one, discarding the reply if the page was suspended or the account changed
 * meanwhile. Each row class is built only through its static All factory, which turns source items
 * plus the shared DictionarySelection into immutable rows. In every factory, a row is marked
 * selecting whenever the selection holds at least one id, so all rows switch into selection mode
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;
using Zendalin.Net;

namespace Zendalin.App.Pages
{
    public partial class ContextPage : UserControl
    {
        private async void OnKnowledgeEnableToggled(object sender, RoutedEventArgs e)
        {
            // The account key is captured before any await so a reply can be matched against the
            // account that sent it.
            var accountKey = GetAccountKey();
            if (sender is not ToggleButton toggle || toggle.DataContext is not KnowledgeRow row)
            {
                return;
            }

            // The item is looked up by id in the current state and kept as known; its Enabled
            // value is what gets restored if the request fails.
            var known = knowledgeState.Items.FirstOrDefault(i => i.Id == row.Id);
            // A missing item or a false result from Add, such as for an id whose request is still
            // in flight, rejects the click, and RenderAll redraws the switch from state so it does
            // not stay flipped.
            if (known is null || !togglingKnowledgeIds.Add(row.Id))
            {
                RenderAll();
                return;
            }

            var enabled = toggle.IsChecked == true;
            // The new value is shown right away, before the backend answers.
            RenderKnowledge(knowledgeState with { Items = KnowledgePageState.WithItemEnabled(knowledgeState.Items, row.Id, enabled) }, true);
            try
            {
                // confirmed is the backend's result, which AdoptEnabledResult folds into the item
                // together with the requested value.
                var confirmed = await services.Backend.SetKnowledgeEnabledAsync(row.Id, enabled);
                // If the page was suspended or another account signed in during the await, the
                // result belongs to a stale view and is dropped.
                if (isSuspended || accountKey != GetAccountKey())
                {
                    return;
                }
                RenderKnowledge(knowledgeState with
                {
                    Items = KnowledgePageState.AdoptEnabledResult(knowledgeState.Items, row.Id, enabled, confirmed)
                }, true);
            }
            catch (Exception error)
            {
                if (isSuspended || accountKey != GetAccountKey())
                {
                    return;
                }
                // On failure the item goes back to the value it had before the click, then a toast
                // is shown and the error is passed on to HandleGateRejection.
                RenderKnowledge(knowledgeState with { Items = KnowledgePageState.WithItemEnabled(knowledgeState.Items, row.Id, known.Enabled) }, true);
                ShowToast(KnowledgePageState.ItemActionFailureText(error), true);
                HandleGateRejection(error);
            }
            finally
            {
                // The id is always released here, including after the early returns, so the same
                // row can be toggled again.
                _ = togglingKnowledgeIds.Remove(row.Id);
            }
        }
    }

    /// 辞書語句 1 件(ContextPage の辞書タブ行)。glyph は取得元のバッジ
    public sealed class DictionaryRow
    {
        private DictionaryRow(string text, string glyph, int index, bool selected, bool selecting)
        {
            IsSelected = selected;
            IsSelecting = selecting;
            Text = text;
            Glyph = glyph;
            Index = index;
        }

        public bool IsSelected { get; }

        public bool IsSelecting { get; }

        public string Text { get; }

        public string Glyph { get; }

        public int Index { get; }

        /// <summary>
        /// Maps each (text, source, index) tuple to a row; selection is matched on the term text,
        /// and the source becomes a badge glyph.
        /// </summary>
        public static IReadOnlyList<DictionaryRow> All(
            IReadOnlyList<(string Text, DictionaryTermSource Source, int Index)> rows, DictionarySelection selection) =>
            [.. rows.Select(r => new DictionaryRow(
                r.Text, DictionaryFilters.SourceGlyph(r.Source), r.Index,
                selection.Contains(r.Text), selection.Count > 0))];
    }

    /// クリップボード 1 行。
    public sealed class ClipboardRow
    {
        private ClipboardRow(CloudClipItem item, bool selected, bool selecting)
        {
            Item = item;
            IsSelected = selected;
            IsSelecting = selecting;
        }

        public CloudClipItem Item { get; }

        public string Id => Item.Id;
        public string Text => Item.Text;

        public bool IsSelected { get; }

        public bool IsSelecting { get; }

        public static IReadOnlyList<ClipboardRow> All(
            IReadOnlyList<CloudClipItem> items, DictionarySelection selection)
        {
            // Selection is matched on the clip item's Id.
            return [.. items.Select(b => new ClipboardRow(b, selection.Contains(b.Id), selection.Count > 0))];
        }
    }

    public sealed class PhraseRow
    {
        private PhraseRow(ServerPhrase phrase, int index, bool selected, bool selecting)
        {
            Source = phrase;
            Index = index;
            Name = phrase.Name;
            Body = phrase.Body;
            IsSelected = selected;
            IsSelecting = selecting;
        }

        public bool IsSelected { get; }
        public bool IsSelecting { get; }

        public ServerPhrase Source { get; }
        public int Index { get; }
        public string Name { get; }
        public string Body { get; }

        public static IReadOnlyList<PhraseRow> All(
            IReadOnlyList<(ServerPhrase Phrase, int Index)> rows, DictionarySelection selection) =>
            [.. rows.Select(r => new PhraseRow(
                r.Phrase, r.Index, selection.Contains(r.Phrase.Id), selection.Count > 0))];
    }

    /// 一覧行。
    public sealed class KnowledgeRow
    {
        private KnowledgeRow(KnowledgeItem item, int index, DateTimeOffset now, bool selected, bool selecting)
        {
            Index = index;
            Id = item.Id;
            Title = item.Title;
            IsSelected = selected;
            IsSelecting = selecting;
            IsItemEnabled = item.IsEnabled;
            // Dimmed items are drawn at 0.45 opacity; all others at full opacity.
            ContentOpacity = KnowledgePageState.IsDimmed(item) ? 0.45 : 1d;
            IsStatusWarning = KnowledgePageState.StatusIsWarning(item);
            // now is passed in once per build so every row's relative added time is measured from
            // the same instant.
            Subtitle = KnowledgePageState.Subtitle(item, KnowledgePageState.RelativeTime(item.AddedAt, now));
            AccentBrush = BrushHelpers.BrushFor(KnowledgePageState.AccentFor(item.Kind));
            Glyph = KnowledgePageState.GlyphFor(item.Kind);
        }

        public int Index { get; }
        public string Id { get; }
        public string Title { get; }
        public string Subtitle { get; }
        public string Glyph { get; }
        public Brush AccentBrush { get; }
        public bool IsItemEnabled { get; }

        public string EnableHint => KnowledgePageState.EnableToggleHint;

        public double ContentOpacity { get; }
        public bool IsStatusWarning { get; }

        public bool IsSelected { get; }
        public bool IsSelecting { get; }

        /// 選択モードではトグルを無効にする
        public bool IsToggleEnabled => !IsSelecting;

        /// <summary>
        /// Builds every knowledge row from (item, index) tuples, with selection matched on the item
        /// Id.
        /// </summary>
        public static IReadOnlyList<KnowledgeRow> All(
            IReadOnlyList<(KnowledgeItem Item, int Index)> rows, DateTimeOffset now, DictionarySelection selection) =>
            [.. rows.Select(r => new KnowledgeRow(
                r.Item, r.Index, now, selection.Contains(r.Item.Id), selection.Count > 0))];
    }
}
