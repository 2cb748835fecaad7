using System.Globalization;
using System.Text;

namespace Zendalin.Core.Input;

/// <summary>
/// The judgement behind verifying typed insertion — a pure function of what an after-reading saw.
/// </summary>
public static class InsertionCheck
{
    public const int FirstCheckDelayMs = 250;

    /// <summary>
    /// Check n waits 250 + (n - 1) × 350 ms, so checks 1 to 3 wait 250, 600 and 950 ms.
    /// </summary>
    public const int CheckIntervalMs = 350;

    public const int MaxChecks = 3;

    /// <summary>
    /// How many folded characters from each end of the inserted text make up a probe.
    /// </summary>
    public const int ProbeChars = 8;

    /// <summary>
    /// What one reading of the field found after the insertion.
    /// </summary>
    public readonly record struct Observation(
        bool Readable,
        bool SameElement,
        bool TextElement,
        bool? CaretMoved,
        string? Text);

    /// <summary>What to do after a check.</summary>
    public enum Step
    {
        Stop,
        Retry,
        Card,
    }

    /// <summary>What a check concluded about the insertion.</summary>
    public enum Verdict
    {
        Found,
        FocusMoved,
        Missing,
        Inconclusive,
    }

    /// <summary>
    /// Whether the inserted text is in the field, judged from one reading taken after the insertion.
    /// </summary>
    public static Verdict Judge(string inserted, bool confirmedField, Observation after)
    {
        // A reading that could not be taken says nothing either way; StepAfter retries
        // Inconclusive until the last check.
        if (!after.Readable) return Verdict.Inconclusive;

        var probes = Probes(inserted);
        // Text only counts as evidence when the reading came from a text element.
        var present = after.TextElement && Present(after.Text, probes);

        // In a field that was never confirmed, absence proves nothing, so this yields only Found
        // or Inconclusive.
        if (!confirmedField) return present ? Verdict.Found : Verdict.Inconclusive;
        // Focus went elsewhere, but the text may still show in the element now read.
        if (!after.SameElement) return present ? Verdict.Found : Verdict.FocusMoved;

        // Text with no letters or digits (spaces or punctuation only) leaves no probe, so caret
        // movement is the only evidence.
        if (probes.Count == 0)
        {
            return after.CaretMoved switch
            {
                true => Verdict.Found,
                false => Verdict.Missing,
                null => Verdict.Inconclusive,
            };
        }

        if (after.Text is null) return Verdict.Inconclusive;
        if (present) return Verdict.Found;
        // Missing needs the caret known not to have moved; an unknown caret stays Inconclusive.
        return after.CaretMoved == false ? Verdict.Missing : Verdict.Inconclusive;
    }

    /// <summary>
    /// Advance after a verdict. Found and FocusMoved stop; Missing retries until the last check and
    /// then asks for a card; anything else retries until the last check and then stops.
    /// </summary>
    public static Step StepAfter(Verdict verdict, int check)
    {
        // Checks count from 1: Missing retries on checks 1 and 2 and asks for a card on check 3.
        return verdict switch
        {
            Verdict.Found or Verdict.FocusMoved => Step.Stop,
            Verdict.Missing => check >= MaxChecks ? Step.Card : Step.Retry,
            _ => check >= MaxChecks ? Step.Stop : Step.Retry,
        };
    }

    /// <summary>
    /// The pause before a check, counted from when the insertion batch returned.
    /// </summary>
    public static int DelayMsBeforeCheck(int check) => FirstCheckDelayMs + Math.Max(0, check - 1) * CheckIntervalMs;

    /// <summary>
    /// Letters and digits only, lower-cased — what the verdict is compared through.
    /// </summary>
    public static string Normalized(string text)
    {
        var folded = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsKept(rune)) folded.Append(Rune.ToLowerInvariant(rune).ToString());
        }
        return folded.ToString();
    }

    /// <summary>
    /// What the typing deposit is looked for by: its first and last <see cref="ProbeChars"/>
    /// characters of <see cref="Normalized"/>, or one probe when both are the same.
    /// </summary>
    public static IReadOnlyList<string> Probes(string inserted)
    {
        // Counted in runes, so a probe never splits a surrogate pair.
        var folded = Normalized(inserted).EnumerateRunes().ToList();
        if (folded.Count == 0) return [];
        var first = string.Concat(folded.Take(ProbeChars).Select(c => c.ToString()));
        // "Hello, world again" folds to 15 runes, giving probes "hellowor" and "rldagain"; 8 runes
        // or fewer yield one probe.
        var last = string.Concat(folded.Skip(Math.Max(0, folded.Count - ProbeChars)).Select(c => c.ToString()));
        return first == last ? [first] : [first, last];
    }

    /// <summary>Whether any probe appears in the folded text.</summary>
    static bool Present(string? text, IReadOnlyList<string> probes) =>
        text is not null
        && probes.Count != 0
        && probes.Any(probe => Normalized(text).Contains(probe, StringComparison.Ordinal));

    /// <summary>Whether a character survives <see cref="Normalized"/>: letters and numbers.</summary>
    static bool IsKept(Rune rune) =>
        Rune.GetUnicodeCategory(rune) is UnicodeCategory.UppercaseLetter
            or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter
            or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.LetterNumber
            or UnicodeCategory.OtherNumber;

    /// <summary>Whether insertion into a process should be checked at all.</summary>
    public static bool ShouldCheck(string? process) =>
        string.IsNullOrEmpty(process) || !SkippedProcesses.Contains(process);

    /// <summary>
    /// Terminal processes whose insertion is not checked.
    /// </summary>
    public static readonly IReadOnlySet<string> SkippedProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "WindowsTerminal", "OpenConsole", "conhost", "cmd", "powershell", "pwsh",
        "wezterm-gui", "alacritty", "mintty", "Tabby", "Hyper", "kitty",
        "ConEmu64", "ConEmu", "Cmder", "FluentTerminal.App", "Warp",
    };
}
