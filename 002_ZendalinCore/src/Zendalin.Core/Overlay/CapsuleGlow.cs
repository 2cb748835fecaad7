/*
 * Holds the glow colours for the four recording modes and the shared current configuration.
 * ParseConfig reads the spaceHoldGlow object from server JSON into a CapsuleGlow, and falls back
 * to Default when the JSON is malformed or the object is absent. The result is published through
 * Current, whose setter raises Changed. Renderers then call ColorsFor per mode and theme. When a
 * config is parsed, per-mode colours always end up in ModePalettes, which takes precedence over
 * the single-colour fields.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zendalin.Core.Overlay;

/// <summary>4 个录音光带模式（录音 / 翻译 / 提问 / 精润）各自的发光颜色，
/// 从服务端 spaceHoldGlow 配置读取；配置缺失或无法解析时退回内置缺省。</summary>
public sealed partial record CapsuleGlow(
    string Dictate, string Translate, string Ask, string Refine = "#FF9E33",
    VoiceFlowEffects? Effects = null)
{
    /// <summary>
    /// Default carries an empty, non-null ModePalettes, so ColorsFor on Default returns the
    /// built-in light/dark palette for each mode rather than these four hex strings.
    /// </summary>
    public static CapsuleGlow Default { get; } = new("#6FA4FF", "#3375FF", "#855CFF", "#FF9E33")
    {
        ModePalettes = new Dictionary<string, GlowGradientPalette>(),
    };

    /// <summary>按平台的录音光带实现配置：Mac 的 Siri 效果与 Android 的呼吸/闪烁参数。
    /// 服务端可调；缺失时退回内置缺省。</summary>
    public VoiceGlowMotionConfig Motion { get; init; } = new("flow", "standard", 0.6f, 0.072f, 0.12f, "flow");

    /// <summary>4 个录音光带模式各自的调色板，服务端可下发；每个模式一份明暗配色
    /// （见 GlowGradientPalette）。
    ///
    /// 有这个模式的条目且取到配色 → 用它（空数组 = 无光带）；否则 → 内置明暗缺省。
    ///
    /// null 时退回 Dictate 等单色字段。</summary>
    public IReadOnlyDictionary<string, GlowGradientPalette>? ModePalettes { get; init; }

    /// <summary>按模式 + 明暗取配色：有 ModePalettes 就查它，查不到退回内置明暗缺省；
    /// 否则用旧的单色字段（null = 无光带）。</summary>
    public IReadOnlyList<string> ColorsFor(string mode, bool dark)
    {
        // ParseConfig never leaves this null, so the single-colour fields below only matter for
        // records built directly with ModePalettes unset.
        if (ModePalettes is not null)
        {
            // A missing mode entry, or a palette whose Pick returns null, falls through to the
            // built-in palette, while an empty list from Pick is returned as is and means no glow.
            return (ModePalettes.TryGetValue(mode, out var palette) ? palette.Pick(dark) : null)
                ?? VoiceFlowShader.DefaultPalette(mode, dark);
        }
        var color = mode switch
        {
            "translate" => Translate,
            "ask" => Ask,
            "refine" => Refine,
            _ => Dictate,
        };
        // A null colour (from "none" in Read) becomes an empty list, meaning no glow, instead of a
        // default colour.
        return color is null ? [] : [color];
    }

    /// <summary>Current 被换成另一份配置后触发。</summary>
    public static event Action? Changed;

    /// <summary>
    /// Backing field for Current, accessed only through Volatile and Interlocked so a swap from
    /// another thread is seen whole.
    /// </summary>
    private static CapsuleGlow Current_ = Default;

    /// <summary>当前在用的配置；可能由另一条线程替换，所以原子读写。</summary>
    public static CapsuleGlow Current
    {
        get => Volatile.Read(ref Current_);
        set
        {
            // Equal records skip the event; ModePalettes is a dictionary compared by reference, so
            // a freshly parsed config still raises Changed even when its JSON is identical.
            if (Equals(Interlocked.Exchange(ref Current_, value), value)) return;
            // Handler exceptions are swallowed so the setter completes, though a throwing handler
            // still stops later handlers in the invocation list.
            try { Changed?.Invoke(); } catch { }
        }
    }

    public static CapsuleGlow ParseConfig(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement is not { ValueKind: JsonValueKind.Object } root
                || !root.TryGetProperty("spaceHoldGlow", out var glow)
                || glow.ValueKind != JsonValueKind.Object)
            {
                return Default;
            }

            var effects = glow.TryGetProperty("effects", out var effectsElement)
                ? VoiceFlowEffects.Read(glow)
                : null;
            var motion = VoiceGlowMotionConfig.Read(glow);

            JsonElement capsule = default;
            // desktopCapsule wins over capsule; if desktopCapsule exists but is not an object,
            // capsule is not tried and hasCapsule is false.
            var hasCapsule = (glow.TryGetProperty("desktopCapsule", out capsule)
                || glow.TryGetProperty("capsule", out capsule))
                && capsule.ValueKind == JsonValueKind.Object;

            // 新版后端额外下发 modePalettes：每个模式一份带明暗的完整调色板，
            // 优先于下面每个模式一个颜色的旧格式。
            var modePalettes = new Dictionary<string, GlowGradientPalette>();
            // The mere presence of modePalettes, even with a non-object value, suppresses the
            // legacy capsule conversion below.
            if (glow.TryGetProperty("modePalettes", out var palettesElement))
            {
                if (palettesElement.ValueKind == JsonValueKind.Object)
                    foreach (var modeKey in new string[] { "dictate", "translate", "ask", "refine" })
                        if (palettesElement.TryGetProperty(modeKey, out var modeElement))
                            modePalettes[modeKey] = GlowGradientPalette.Read(modeElement);
            }
            // 旧格式：desktopCapsule/capsule 每个模式一个 hex 颜色，明暗共用；
            // "none" 表示该模式无光带。
            else if (hasCapsule)
            {
                foreach (var modeKey in new string[] { "dictate", "translate", "ask", "refine" })
                {
                    if (capsule.TryGetProperty(modeKey, out var item)
                        && item.ValueKind == JsonValueKind.String)
                    {
                        var hex = item.GetString();
                        if (hex == "none")
                        {
                            // Empty light and dark lists make ColorsFor return no colours for this
                            // mode.
                            modePalettes[modeKey] = new([], []);
                        }
                        else if (hex is not null && Hex().IsMatch(hex))
                        {
                            // An invalid hex such as "#FFF" adds no entry, so that mode gets the
                            // built-in palette.
                            modePalettes[modeKey] = new([hex], [hex]);
                        }
                    }
                }
            }

            if (!hasCapsule)
                return Default with { Effects = effects, Motion = motion, ModePalettes = modePalettes };

            return new CapsuleGlow(
                Read(capsule, "dictate", Default.Dictate),
                Read(capsule, "translate", Default.Translate),
                Read(capsule, "ask", Default.Ask),
                Read(capsule, "refine", Default.Refine),
                effects)
            { Motion = motion, ModePalettes = modePalettes };
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    /// <summary>
    /// Returns the hex value, null for "none", or the fallback for anything missing, non-string or
    /// malformed.
    /// </summary>
    private static string? Read(JsonElement capsule, string key, string fallback)
    {
        var value = capsule.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()
            : null;
        // "none" 表示该模式完全不要边框/光带发光。返回 null 而不是回落默认色。
        if (value == "none") return null;
        return value is not null && Hex().IsMatch(value) ? value : fallback;
    }

    /// <summary>
    /// Accepts only '#' plus six hex digits: "#FF9E33" passes, "FF9E33" and "#FFF" do not.
    /// </summary>
    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex Hex();
}
