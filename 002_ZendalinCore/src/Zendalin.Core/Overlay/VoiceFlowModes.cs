/*
 * Holds on/off switches for each voice flow mode, read from a JSON settings object, with every
 * mode on by default.
 */
using System.Text.Json;

namespace Zendalin.Core.Overlay;

public sealed record VoiceFlowModes(bool Dictate = true, bool Translate = true, bool Ask = true, bool Refine = true)
{
    public static VoiceFlowModes Default { get; } = new();

    /// <summary>
    /// Unrecognized mode names count as enabled.
    /// </summary>
    public bool Enabled(string mode) => mode switch
    {
        "dictate" => Dictate,
        "translate" => Translate,
        "ask" => Ask,
        "refine" => Refine,
        _ => true
    };

    /// <summary>
    /// A missing or non-object entry yields Default. Within the object, any flag that is absent or
    /// not a JSON boolean stays true.
    /// </summary>
    public static VoiceFlowModes Read(JsonElement effects, string key)
    {
        if (!effects.TryGetProperty(key, out var modes) || modes.ValueKind != JsonValueKind.Object)
        {
            return Default;
        }

        static bool Flag(string name, bool fallback, JsonElement source)
            => source.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : fallback;
        return new VoiceFlowModes(Flag("dictate", true, modes), Flag("translate", true, modes), Flag("ask", true, modes), Flag("refine", true, modes));
    }
}
