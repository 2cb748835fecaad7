using Zendalin.Core.Dictate;
using Zendalin.Core.Input;

namespace Zendalin.Core.Ask;

/// <summary>
/// Reading the focused field as the text a Say-it edit works on, and deciding what
/// becomes of the model's answer.
/// <para>The text is the <i>whole</i> field, trimmed. A field that reports a selection,
/// one too large to read (<c>WholeFieldTooLong</c>), one whose whole text could not be
/// read and one that is empty are all refused with a <see cref="Skip"/> reason rather
/// than edited.</para>
/// </summary>
public static class SayItEditSource
{
    /// <summary>
    /// What to read the focused field as, for a Say-it the user opened without a
    /// selection. Null <see cref="Plan.Source"/> plus a <see cref="Skip"/> is a refusal:
    /// the edit never starts.
    /// </summary>
    public static Plan For(bool isSayIt, FocusedTextSnapshot? snapshot)
    {
        // Checked first, so every other skip reason implies a Say-it turn.
        if (!isSayIt)
        {
            return new Plan(null, Skip.NotSayIt);
        }

        // A missing snapshot is reported apart from an unread field: here nothing at all was
        // captured.
        if (snapshot is null)
        {
            return new Plan(null, Skip.NoSnapshot);
        }

        // A selection the UI still reports wins and is edited as-is:
        // whole-field reading only ever fills the gap where there is nothing *visible*.
        if (!string.IsNullOrWhiteSpace(snapshot.SelectedText))
        {
            return new Plan(null, Skip.HasSelection);
        }

        // Checked before the Unread skip, so a field too long to read is reported as
        // such rather than as unread.
        if (snapshot.WholeFieldTooLong)
        {
            return new Plan(null, Skip.TooLong);
        }

        // null is not cleared: a field whose whole text could not be read is not
        // treated as an empty one.
        if (snapshot.WholeField is null)
        {
            return new Plan(null, Skip.Unread);
        }

        // The trim is deliberate: the WHOLE field is what goes to the model, so a
        // trailing newline or space the box carries is noise
        // (see IsUnchanged, which agrees by comparing trimmed).
        var whole = snapshot.WholeField.Trim();
        // A whitespace-only field trims to nothing and is reported as EmptyField, not Unread; "
        // \n" becomes "" here.
        return whole.Length > 0 ? new Plan(whole, null) : new Plan(null, Skip.EmptyField);
    }

    /// <summary>
    /// Whether the revised field still matches what was read, compared the way the
    /// revision was read: whole and trimmed.
    /// </summary>
    public static bool IsUnchanged(string now, string original) =>
        now is not null && string.Equals(now.Trim(), original.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// What the window does with what the model said about a Say-it: a <b>snippet</b>
    /// hands the transcript to Ask (checked first); a not-an-edit verdict bounces to Ask
    /// too when a bounce was requested; otherwise non-blank text is a
    /// <see cref="Response.Replace"/> and anything else is <see cref="Response.Empty"/>.
    /// </summary>
    public static Response ResponseFor(DictateResult result, bool bounceRequested)
    {
        // A snippet bounces whatever the bounce request or the text says, so it must stay ahead of
        // the NotEdit check.
        if (!string.IsNullOrEmpty(result.SnippetName))
        {
            return Response.BounceToAsk;
        }

        // A not-an-edit verdict with no bounce requested falls through, and its text alone decides
        // Replace or Empty.
        if (result.NotEdit && bounceRequested)
        {
            return Response.BounceToAsk;
        }

        // A blank or whitespace-only answer is Empty, so the field is never replaced with nothing.
        return string.IsNullOrWhiteSpace(result.Text) ? Response.Empty : Response.Replace;
    }

    /// <summary>
    /// What may land on the clipboard when a verdict bounces to Ask. <b>Null when it may
    /// not</b>: a clipboard that holds, trimmed, exactly the source text would only plant
    /// the original field back as if it were something the user said.
    /// </summary>
    public static string? ClipboardForBounce(string? clipboard, string source) =>
        clipboard is not null
        && string.Equals(clipboard.Trim(), source.Trim(), StringComparison.Ordinal)
            ? null
            : clipboard;

    /// <summary>
    /// What reading the focused field is to be: the text to edit, or why there is none.
    /// </summary>
    public readonly record struct Plan(string? Source, Skip? SkipReason);

    /// <summary>
    /// What came out of handing a correction to the model, in the order it is decided.
    /// </summary>
    public enum Response
    {
        BounceToAsk,
        Replace,
        Empty,
    }

    /// <summary>
    /// Why a Say-it does not edit the focused field as a whole.
    /// </summary>
    public enum Skip
    {
        NotSayIt,
        NoSnapshot,
        HasSelection,
        Unread,
        EmptyField,
        TooLong,
    }
}
