/*
 * Holds the text being edited for one dictionary entry and derives the save, close and error state
 * by asking Page to replace the entry at Index with Text. Page itself is never changed here. The
 * expected flow is For to open, WithText on each edit, SaveAttempted when save is pressed, then
 * ClosesOnSave and EntriesToSubmit to decide what follows.
 */
using System;
using System.Collections.Generic;
using Zendalin.Core.I18n;
using System.Runtime.CompilerServices;
using Zendalin.Core.Pro;
namespace Zendalin.Core.Pages;
/// <summary>Edit state for a single dictionary entry. Exposes EntriesToSubmit for the final submit.</summary>
public sealed record DictionaryEntryEditState(DictionaryPageState Page, int Index, string Text, bool DuplicateRejected = false)
{
    public static string Title => L.T("编辑");
    public static string FieldPlaceholder => DictionaryEntryEditorState.FieldPlaceholder;
    public static string SaveButtonTitle => L.T("保存");
    public static string CancelButtonTitle => L.T("取消");
    public static string DeleteButtonTitle => L.T("删除");
    public static int MaxChars => DictionaryBulkInput.MaxTermChars;
    /// <summary>
    /// An out-of-range index yields null: with 3 entries, -1 and 3 both return null, while 0 starts
    /// from that entry's current text.
    /// </summary>
    public static DictionaryEntryEditState? For(DictionaryPageState page, int index) { if (index >= 0 && index < page.Entries.Count) return new DictionaryEntryEditState(page, index, page.Entries[index]); return null; }

    /// <summary>
    /// Result is not cached, so each read of Outcome or EntriesToSubmit repeats the replacement.
    /// </summary>
    private (DictionaryPageState Page, DictionaryReplaceOutcome Outcome) Result => Page.WithEntryReplacedAt(Index, Text);
    public DictionaryReplaceOutcome Outcome => Result.Outcome;
    /// <summary>
    /// Duplicate keeps save enabled so that pressing it can flag the clash through SaveAttempted,
    /// while ClosesOnSave still keeps the editor open.
    /// </summary>
    public bool CanSave => Outcome is DictionaryReplaceOutcome.Changed or DictionaryReplaceOutcome.Unchanged or DictionaryReplaceOutcome.Duplicate;
    public bool ShowPlaceholder => Text.Length == 0;
    /// <summary>
    /// Any new text clears a duplicate error left by an earlier save attempt.
    /// </summary>
    public DictionaryEntryEditState WithText(string text) => this with { Text = text, DuplicateRejected = false };
    public DictionaryEntryEditState SaveAttempted() => this with { DuplicateRejected = Outcome == DictionaryReplaceOutcome.Duplicate };
    public bool ClosesOnSave => Outcome is DictionaryReplaceOutcome.Changed or DictionaryReplaceOutcome.Unchanged;
    /// <summary>
    /// The error appears only after a save attempt hit a duplicate, not while typing.
    /// </summary>
    public string? ErrorText => DuplicateRejected ? L.T("词典中已有「{0}」", TextCount.TrimWhitespaceAndNewlines(Text)) : null;
    /// <summary>非 nil 仅 Changed。供最终提交。</summary>
    public IReadOnlyList<string>? EntriesToSubmit => Result.Outcome == DictionaryReplaceOutcome.Changed ? Result.Page.Entries : null;
}
