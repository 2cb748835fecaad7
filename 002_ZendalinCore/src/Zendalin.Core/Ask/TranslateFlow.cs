using System.Text.Json;

namespace Zendalin.Core.Ask;

/// <summary>
/// The Translate flow: which targets are offered, how a text is sent to the model for
/// translation, and what a selection does when Say it is opened.
/// </summary>
/// <remarks>
/// Translate sends ONE text to the model as a <c>clipboardText</c> reference.
/// </remarks>
public static class TranslateFlow
{
    /// <summary>One-tap chips for the everyday pairs — a grain of comfort, not a picker.</summary>
    public static IReadOnlyList<Zendalin.Core.Pages.TranslationTarget> PinnedTargets { get; } =
    [
        Zendalin.Core.Pages.TranslationTarget.Automatic,
        Zendalin.Core.Pages.TranslationTarget.English,
        Zendalin.Core.Pages.TranslationTarget.Chinese,
        Zendalin.Core.Pages.TranslationTarget.TraditionalChinese,
        Zendalin.Core.Pages.TranslationTarget.Japanese,
        Zendalin.Core.Pages.TranslationTarget.Korean,
    ];
    /// <summary>Visible-button caption per target.</summary>
    public static string Caption(Zendalin.Core.Pages.TranslationTarget target) =>
        target == Zendalin.Core.Pages.TranslationTarget.Automatic
            ? Zendalin.Core.I18n.L.T("翻译 · 自动")
            : Zendalin.Core.I18n.L.T("翻译成{0}", Zendalin.Core.Pages.SettingsPageState.DisplayName(target));

    /// <summary>An identifier a host may send (<c>hostApp</c>): 1–128 ASCII letters, digits, '_', '-' or '.'.</summary>
    public static bool IsWireHostApp(string raw)
    {
        var n = raw.Length;
        // The unsigned subtraction checks both ends of each range at once: a char below 'a' wraps
        // to a large value. Only ASCII passes, so 'é' fails, as do "" and 129 chars.
        return n is >= 1 and <= 128 && raw.All(c =>
            (uint)(c - 'a') <= 'z' - 'a' || (uint)(c - 'A') <= 'Z' - 'A'
            || (uint)(c - '0') <= '9' - '0' || c is '_' or '-' or '.');
    }

    /// <summary>
    /// Carry the source's own surrounding whitespace around the model's trimmed text.
    /// A source that is all whitespace leaves the output as it is.
    /// </summary>
    public static string Rewrap(string output, string source)
    {
        var lead = source.Length - source.TrimStart().Length;
        // Also true for an empty source (0 == 0), so the output comes back untouched, not trimmed.
        if (lead == source.Length)
        {
            return output;                    // all whitespace in: nothing to carry
        }
        var trail = source.Length - source.TrimEnd().Length;
        // Source "  hi\n" with output " hola " gives "  hola\n": the output is trimmed, then the
        // source's edges are put back.
        return source[..lead] + output.Trim() + source[^trail..];
    }

    /// <summary>The <c>translate</c> request for a clipboard text, in the target.</summary>
    public static string RequestJson(
        string text, Zendalin.Core.Pages.TranslationTarget target, string? hostApp,
        Zendalin.Core.Pages.TranslationTarget? native = null)
    {
        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes it before the stream is read below;
        // reading inside this block could miss buffered bytes.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("action", "translate");
            json.WriteString("referenceKind", "clipboardText");
            // Only the trimmed text is sent; the source's surrounding whitespace never reaches the
            // model.
            json.WriteString("text", text.Trim());
            // Sent only when the selector is on a language. Automatic leaves the
            // direction to the model; the native language is then sent only as a hint
            // naming the user's other language, never as the target.
            if (target != Zendalin.Core.Pages.TranslationTarget.Automatic)
            {
                json.WriteString("translationTargetLanguage", Zendalin.Core.Pages.SettingsPageState.WireName(target));
                json.WriteBoolean("translationTargetExplicit", true);
            }
            else if (native is { } n && n != Zendalin.Core.Pages.TranslationTarget.Automatic)
            {
                // A native language of Automatic, or none, sends no hint at all.
                json.WriteString("nativeLanguage", Zendalin.Core.Pages.SettingsPageState.WireName(n));
            }
            // Host app context: only ids that fit the wire shape.
            if (hostApp is not null && IsWireHostApp(hostApp))
            {
                // An id that fails the wire shape is dropped from the request, not reported as an
                // error.
                json.WriteString("hostApp", hostApp);
            }
            json.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// What a selected text should do when Say it is opened: no selection means record,
    /// a selection within the limit means translate, and anything longer is too long.
    /// </summary>
    /// <remarks>
    /// A reading as long as <paramref name="readChars"/> was cut off and is too long
    /// without counting further; otherwise the limit is counted in runes.
    /// </remarks>
    public static SelectionDecision DecideSelection(string? selectedText, int limit, int readChars)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
        {
            return new(SelectionRoute.Record, null);      // 1 — dictate as always
        }
        // Length counts UTF-16 units while the limit counts runes. A rune is at most two units, so
        // a reading within the limit is under 2 × limit + 1 units. For limit 100, a reading that
        // reached 201 units was cut off and is too long.
        if (selectedText.Length >= readChars)
        {
            return new(SelectionRoute.TooLong, null);     // 2 — never truncated
        }

        // The selection is passed on untrimmed.
        return selectedText.EnumerateRunes().Count() <= limit
            ? new(SelectionRoute.Translate, selectedText) // 3
            : new(SelectionRoute.TooLong, null);          // 4
    }

    /// <summary>
    /// How many chars to READ from the focused element for a given limit, so that a
    /// reading cut off at this length is distinguishable from one within the limit.
    /// </summary>
    public static int SelectionReadChars(int limit) => checked(2 * Math.Max(0, limit) + 1);

    /// <summary>
    /// Where a selection goes when Say it is opened.
    /// </summary>
    public enum SelectionRoute
    {
        /// <summary>No selection — the hold-to-Say records as always.</summary>
        Record,
        /// <summary>Inside the limit — translate, never record.</summary>
        Translate,
        /// <summary>Past the limit.</summary>
        TooLong,
    }

    /// <summary>
    /// What <see cref="DecideSelection"/> returns: the route, and the text to
    /// translate only when it is one (a miss carries <c>null</c>, never the raw reading).
    /// </summary>
    public readonly record struct SelectionDecision(SelectionRoute Route, string? Text);

    /// <summary>
    /// The translation target matching an OS culture name (such as "zh-Hant-TW" or
    /// "en-US"), or null when there is none. Chinese splits into Simplified and
    /// Traditional by script or region; the legacy codes "no" and "in" are read as
    /// "nb" and "id".
    /// </summary>
    public static Zendalin.Core.Pages.TranslationTarget? SystemLanguage(string? cultureName)
    {
        if (string.IsNullOrEmpty(cultureName))
        {
            return null;
        }
        // Both '-' and '_' separate parts, so "zh_TW" reads like "zh-TW". A name made only of
        // separators leaves no parts and gives null below.
        var parts = cultureName.ToLowerInvariant().Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return null;
        }
        var language = parts[0];
        if (language == "zh")
        {
            // Any of these parts anywhere makes it Traditional, so "zh-Hans-HK" is Traditional
            // too. "zh", "zh-CN" and "zh-SG" are Simplified.
            return parts.Contains("hant") || parts.Contains("tw") || parts.Contains("hk") || parts.Contains("mo")
                ? Zendalin.Core.Pages.TranslationTarget.TraditionalChinese
                : Zendalin.Core.Pages.TranslationTarget.Chinese;
        }
        var persisted = language switch
        {
            "no" => "nb",
            "in" => "id",
            _ => language,
        };
        // The first target in AllTranslations whose persisted name matches wins. Automatic is
        // never a result.
        foreach (var candidate in Zendalin.Core.Pages.SettingsPageState.AllTranslations)
        {
            if (candidate != Zendalin.Core.Pages.TranslationTarget.Automatic
                && Zendalin.Core.Pages.SettingsPageState.ToPersisted(candidate) == persisted)
            {
                return candidate;
            }
        }
        // An unknown language gives null, never Automatic.
        return null;
    }
}
