namespace Zendalin.Core.Input;

/// <summary>
/// How much text a read may take from the focused field.
/// </summary>
public readonly record struct TextReadLimits(int ContextChars, int SelectedChars)
{
    public const int DictationSelectedChars = 3000;

    static readonly TextReadLimits DictationLimits = new(800, DictationSelectedChars);

    /// <summary>
    /// Defaults to zero, and the Dictation limits never set it.
    /// </summary>
    public int WholeFieldChars { get; init; }

    public static TextReadLimits Dictation => DictationLimits;
}
