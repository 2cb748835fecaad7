/*
 * Carries a dictated transcript's locale and text, which serialize to JSON as "locale" and "text".
 */
namespace Zendalin.Core.Dictate;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record DeviceDictationTranscript([property: JsonPropertyName("locale")] string Locale, [property: JsonPropertyName("text")] string Text);
