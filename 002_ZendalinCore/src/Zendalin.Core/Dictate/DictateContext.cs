using System.Text.Json;

using Zendalin.Core.Preferences;

namespace Zendalin.Core.Dictate;

/// <summary>
/// The contextual payload sent alongside a transcribe request.
/// Every field is per-utterance only.
/// </summary>
public sealed record DictateContext
{
    /// <summary>Max chars kept for each of contextBefore/contextAfter (the tail / the head).</summary>
    public const int MaxContextChars = 800;

    public IReadOnlyList<string> Dictionary { get; init; } = Array.Empty<string>();
    public string Locale { get; init; } = "zh-CN";
    public string? CustomPrompt { get; init; }

    /// <summary>Wire promptMode value.</summary>
    public string? PromptMode { get; init; }

    /// <summary>Wire soulId.</summary>
    public string? SoulId { get; init; }

    /// <summary>Source text to refine; when present the format object is omitted.</summary>
    public string? RefineFor { get; init; }

    /// <summary>Resend-level refine marker, only emitted together with RefineFor.</summary>
    public bool RefineBounce { get; init; }

    public string? FrontmostAppBundleId { get; init; }
    public string? FrontmostAppName { get; init; }
    public string? BrowserPageTitle { get; init; }
    public string? ContextBefore { get; init; }
    public string? ContextAfter { get; init; }

    /// <summary>Format settings for the dictation layer. Emitted into the context object
    /// unless all-default or when refining.</summary>
    public DictationFormat Format { get; init; } = DictationFormat.Default;

    /// <summary>
    /// Keys appear in the order written below.
    /// </summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            // Always emitted, as [] when the list is empty.
            w.WriteStartArray("dictionary");
            foreach (var entry in Dictionary)
            {
                w.WriteStringValue(entry);
            }
            w.WriteEndArray();
            // Locale is always written as given, with no trim or blank check.
            w.WriteString("locale", Locale);
            // Optional string fields: nil or blank-after-trim → key omitted.
            WriteNonBlank(w, "customPrompt", CustomPrompt);
            WriteNonBlank(w, "promptMode", PromptMode);
            WriteNonBlank(w, "soulId", SoulId);
            WriteNonBlank(w, "refineFor", RefineFor);
            // Uses the same blank rule as refineFor, so refineBounce is never emitted without a
            // refineFor key.
            if (RefineBounce && !string.IsNullOrWhiteSpace(RefineFor))
            {
                w.WriteNumber("refineBounce", 1);
            }
            WriteNonBlank(w, "frontmostAppBundleId", FrontmostAppBundleId);
            WriteNonBlank(w, "frontmostAppName", FrontmostAppName);
            WriteNonBlank(w, "browserPageTitle", BrowserPageTitle);

            // Non-empty context: before = last 800 chars, after = first 800.
            if (!string.IsNullOrEmpty(ContextBefore))
            {
                // Keep the tail: a 1000-char value keeps chars 200–999.
                var before = ContextBefore.Length <= MaxContextChars
                    ? ContextBefore
                    : ContextBefore[^MaxContextChars..];
                w.WriteString("contextBefore", before);
            }
            if (!string.IsNullOrEmpty(ContextAfter))
            {
                // Keep the head: a 1000-char value keeps chars 0–799.
                var after = ContextAfter.Length <= MaxContextChars
                    ? ContextAfter
                    : ContextAfter[..MaxContextChars];
                w.WriteString("contextAfter", after);
            }

            // Format sub-object: present unless Refine or all-default.
            // Fixed key order: cjkLatinSpace, joiner, noPunctuation.
            var format = Format;
            // Same whitespace test as WriteNonBlank uses for refineFor, so the format object
            // appears exactly when no refineFor key is written.
            if (format is not null && !format.IsDefault && string.IsNullOrWhiteSpace(RefineFor))
            {
                w.WriteStartObject("format");
                w.WriteBoolean(DictationFormat.CjkLatinSpaceKey, format.CjkLatinSpace);
                w.WriteBoolean(DictationFormat.JoinerKey, format.Joiner);
                w.WriteBoolean(DictationFormat.NoPunctuationKey, format.NoPunctuation);
                w.WriteEndObject();
            }

            w.WriteEndObject();
        }
        // The writer's using block must close first, so its buffered output is flushed into the
        // stream before the bytes are read.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteNonBlank(Utf8JsonWriter writer, string name, string? value)
    {
        // The trimmed text is what gets written, not the raw value.
        var trimmed = value?.Trim();
        if (!string.IsNullOrEmpty(trimmed))
        {
            writer.WriteString(name, trimmed);
        }
    }
}
