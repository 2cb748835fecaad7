using Zendalin.Core.Preferences;

namespace Zendalin.Core.Dictate;

/// <summary>
/// The three per-client outer-layer formatting switches.
/// Defaults: CjkLatinSpace and Joiner on, NoPunctuation off.
/// </summary>
public sealed record DictationFormat
{
    public const string ContextKey = "format";
    public const string CjkLatinSpaceKey = "cjkLatinSpace";
    public const string JoinerKey = "joiner";
    public const string NoPunctuationKey = "noPunctuation";

    /// <summary>
    /// One shared instance; init-only properties mean it cannot be altered.
    /// </summary>
    public static DictationFormat Default { get; } = new();

    /// <summary>
    /// These initializers, IsDefault and the FromPreferences fallbacks must agree; changing one
    /// default alone makes all-default settings emit a format object.
    /// </summary>
    public bool CjkLatinSpace { get; init; } = true;
    public bool Joiner { get; init; } = true;

    public bool NoPunctuation { get; init; }

    /// <summary>True when all switches are at their default values.</summary>
    public bool IsDefault => CjkLatinSpace && Joiner && !NoPunctuation;

    /// <summary>Read the toggles off the preference store. Missing keys fall back to the defaults.</summary>
    public static DictationFormat FromPreferences(PreferenceSnapshot preferences) =>
        new()
        {
            CjkLatinSpace = preferences.Bool("zendalin.windows.dictationCjkLatinSpace", true),
            Joiner = preferences.Bool("zendalin.windows.dictationJoiner", true),
            NoPunctuation = preferences.Bool("zendalin.windows.dictationNoPunctuation", false),
        };
}
