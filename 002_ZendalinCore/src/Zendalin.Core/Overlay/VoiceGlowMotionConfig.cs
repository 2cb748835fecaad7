/*
 * Holds the motion settings of the voice glow and turns them into a VoiceGlowMotion for one scene.
 * Read builds an instance from the motion object of a JSON glow element, keeping only four known
 * scene keys with flow or wave values and clamping each number into a fixed range. Anything
 * missing or malformed falls back to the record's own defaults. Resolved then picks flow or wave
 * for one scene entry and maps the intensity word to a scale factor.
 */
using System.Text.Json;

namespace Zendalin.Core.Overlay;

/// 语音光效「流动」控制块 voice.glow.motion:风格、强度、时长、折射、色散与外观。
public sealed record VoiceGlowMotionConfig(
    string Style = "flow",
    string Intensity = "standard",
    float Duration = 0.6f,
    float Refraction = 0.072f,
    float Dispersion = 0.12f,
    string Look = "flow")
{
    /// 单场景去向映射;未知键与非法值在读取时丢弃。
    public IReadOnlyDictionary<string, string> Entries { get; init; } = new Dictionary<string, string>();

    /// 解析本组件一个去向标识:去向条目 → 总风格;不允许波动时返回静态默认值。
    public VoiceGlowMotion Resolved(string entry, bool waveAllowed)
    {
        bool aurora = Look == "aurora";
        // Without waves the stored style, intensity and numbers are all ignored: the result uses
        // flow (0), scale 1 and fixed values equal to the defaults, and only Look still applies.
        if (!waveAllowed) return new(0, 1, 0.6f, 0.072f, 0.12f, aurora);
        // A scene entry overrides Style; a key with no entry falls back to Style.
        string value = Entries.TryGetValue(entry, out string? writerValue) ? writerValue : Style;
        bool wave = value == "wave";
        // soft gives 0.65 and strong gives 1.25; any other word, including standard, gives 1.
        float scale = Intensity == "soft" ? 0.65f : (Intensity == "strong" ? 1.25f : 1f);
        return new(
            wave ? 1 : 0,
            scale,
            Duration,
            Refraction,
            Dispersion,
            aurora);
    }

    /// 读取 voice.glow 中的 motion 子对象；缺省/损坏返回默认配置。
    public static VoiceGlowMotionConfig Read(JsonElement glow)
    {
        // A missing motion property, or one that is not an object, yields all defaults and no
        // scene entries.
        if (!glow.TryGetProperty("motion", out JsonElement motion) ||
            motion.ValueKind != JsonValueKind.Object) return new();
        Dictionary<string, string> entries = new();
        if (motion.TryGetProperty("entries", out JsonElement sceneEntries) &&
            sceneEntries.ValueKind == JsonValueKind.Object)
        {
            // Only these four keys are read; other keys, and values other than flow or wave, are
            // dropped.
            foreach (string key in new[] { "mobileCapsule", "desktopCapsule", "spaceHold", "agent" })
            {
                if (sceneEntries.TryGetProperty(key, out JsonElement value) &&
                    value.ValueKind == JsonValueKind.String &&
                    (value.GetString() is "flow" or "wave"))
                {
                    entries[key] = value.GetString()!;
                }
            }
        }
        string style = Str(motion, "style") == "wave" ? "wave" : "flow";
        // Any value other than soft or strong, including a missing one, becomes standard.
        string intensity = Str(motion, "intensity") is "soft" or "strong" ? Str(motion, "intensity")! : "standard";
        // A number outside its range is clamped, so a duration of 2 becomes 1.2 and 0.1 becomes
        // 0.25.
        float duration = Num(motion, "duration", 0.6f, 0.25f, 1.2f);
        float refraction = Num(motion, "refraction", 0.072f, 0, 0.12f);
        float dispersion = Num(motion, "dispersion", 0.12f, 0, 0.12f);
        return new(style, intensity, duration, refraction, dispersion,
            Str(motion, "look") == "aurora" ? "aurora" : "flow")
        { Entries = entries };
    }

    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Falls back when the property is missing, is not a number, or is not finite; otherwise clamps
    /// into [min, max].
    /// </summary>
    private static float Num(JsonElement element, string name, float fallback, float min, float max) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetSingle(out float number) && float.IsFinite(number)
            ? Math.Clamp(number, min, max) : fallback;
}
