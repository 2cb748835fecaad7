namespace Zendalin.Core.Input;

/// <summary>
/// What a text target read from the focused field.
/// </summary>
public sealed record FocusedTextSnapshot(string? ContextBefore, string? ContextAfter, string? SelectedText)
{
    /// <summary>
    /// Defaults to Unknown, so a snapshot that never sets the caret is not read as having none.
    /// </summary>
    public ResultCaret Caret { get; init; } = ResultCaret.Unknown;

    /// <summary>
    /// Only changes DictationCaret, where it turns None into Unknown.
    /// </summary>
    public bool MayAcceptUnverifiedPaste { get; init; }

    /// <summary>
    /// The caret as dictation should treat it: a field that may accept an unverified paste never
    /// reports <see cref="ResultCaret.None"/>, only <see cref="ResultCaret.Unknown"/>.
    /// </summary>
    public ResultCaret DictationCaret =>
        MayAcceptUnverifiedPaste && Caret == ResultCaret.None ? ResultCaret.Unknown : Caret;

    public ResultSelection Selection { get; init; }

    public string? WholeField { get; init; }

    public bool WholeFieldTooLong { get; init; }
}
