/*
 * Defines the settings for the voice-input glow and the per-point float math a renderer evaluates
 * to draw it. VoiceGlowMotion holds motion tuning and folds its Aurora flag into a numeric Style.
 * VoiceFlowEffects reads on/off flags and per-mode settings from a JSON "effects" object and
 * decides whether the space-hold, mobile or desktop capsule effect applies. VoiceFlowShader is a
 * static set of constants and pure functions with no shared state. voiceGlowAlphaForShape and
 * voiceGlowPalettePosition dispatch on style and state to get opacity and palette position at a
 * centered point, and the voiceSurface* helpers build expanding ring waves for surface effects.
 */
using System;
using System.Text.Json;

namespace Zendalin.Core.Overlay;
public sealed record VoiceGlowMotion(
    float Wave = 0f,
    float Strength = 1f,
    float Duration = 0.6f,
    float Refraction = 0.072f,
    float Dispersion = 0.12f,
    bool Aurora = false)
{
    /// <summary>
    /// When Aurora is set, Style is 2, which the shader dispatch treats as the stretched aurora
    /// band (above 1.5, not above 2.5). Otherwise Wave passes through, so 0 selects plain flow and
    /// 1 selects the wave pulse.
    /// </summary>
    public float Style => Aurora ? 2f : Wave;
}
public sealed record VoiceFlowEffects(
    bool SpaceHold = true,
    bool MobileCapsule = false,
    bool DesktopCapsule = false)
{
    /// <summary>
    /// A shared instance with every default, returned whenever the JSON has no usable effects
    /// object.
    /// </summary>
    public static VoiceFlowEffects Default { get; } = new();
    public VoiceFlowModes MobileModes { get; init; } = VoiceFlowModes.Default;
    public VoiceFlowModes DesktopModes { get; init; } = VoiceFlowModes.Default;
    /// <summary>
    /// Returns Default when "effects" is missing or is not an object. The mode settings are
    /// delegated to VoiceFlowModes.Read on the same object.
    /// </summary>
    public static VoiceFlowEffects Read(JsonElement glow)
    {
        if (!glow.TryGetProperty("effects", out var e) || e.ValueKind != JsonValueKind.Object)
        {
            return Default;
        }

        // A flag is taken only from a literal JSON true or false. A string or number falls back,
        // so "mobileCapsule": "yes" yields false.
        bool Flag(string name, bool fallback) => e.TryGetProperty(name, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : fallback;

        return new VoiceFlowEffects(
            Flag("spaceHold", true),
            Flag("mobileCapsule", false),
            Flag("desktopCapsule", false))
        {
            MobileModes = VoiceFlowModes.Read(e, "mobileModes"),
            DesktopModes = VoiceFlowModes.Read(e, "desktopModes")
        };
    }
    /// <summary>
    /// A skin that follows its theme turns the mobile effect on regardless of the flags. Otherwise
    /// both the capsule flag and the per-mode setting must allow it.
    /// </summary>
    public bool MobileEnabled(string mode, bool hasSkin = false, bool followSkinTheme = true) =>
        (hasSkin && followSkinTheme) || (MobileCapsule && MobileModes.Enabled(mode));
    /// <summary>
    /// The same skin override as MobileEnabled; without it, only the SpaceHold flag decides.
    /// </summary>
    public bool SpaceHoldEnabled(bool hasSkin = false, bool followSkinTheme = true) =>
        (hasSkin && followSkinTheme) || SpaceHold;
    /// <summary>
    /// Desktop has no skin override: both the capsule flag and the mode must allow it.
    /// </summary>
    public bool DesktopEnabled(string mode) => DesktopCapsule && DesktopModes.Enabled(mode);
}
public static class VoiceFlowShader
{
    /// <summary>
    /// These three defaults match the VoiceGlowMotion defaults. Several constants here, such as
    /// duration, durationMax, durationMin, surfaceDuration, surfaceDesktopTint and FlowVoicePower,
    /// also appear as plain numeric factors in the formulas below, so retuning one changes those
    /// formulas too.
    /// </summary>
    public const float duration = 0.6f;
    public const float refraction = 0.072f;
    public const float dispersion = 0.12f;
    public const float durationMin = 0.25f,
        durationMax = 1.2f;
    public const float refractionMin = 0f,
        refractionMax = 0.12f;
    public const float dispersionMin = 0f,
        dispersionMax = 0.12f;
    public const float softStrength = 0.65f,
        standardStrength = 1f,
        strongStrength = 1.25f;
    public const float surfaceDuration = 0.8f;
    public const float surfaceFadeDistanceFraction = 0.5f;
    public const float surfaceTravelRatio = 1.8f;
    public const float surfaceKeyboardBand = 36f,
        surfaceKeyboardAmplitude = 12f;
    public const float surfaceKeyboardTint = 0.48f;
    public const float surfaceDesktopBand = 44f,
        surfaceDesktopAmplitude = 12f,
        surfaceDesktopTint = 0.4f;
    public const float surfaceDesktopPanelWidth = 640f,
        surfaceDesktopPanelHeight = 380f,
        surfaceDesktopCapsuleLift = 96f,
        surfaceFps = 60f,
        surfaceMaskOuter = 3f;
    public const float surfaceReferenceRefraction = 0.055f;
    public const int Fps = 30;
    public const float Strength = 0.65f;
    public const string Dictate = "#6FA4FF",
        Translate = "#3375FF",
        Ask = "#855CFF",
        Refine = "#FF9E33";
    public const float Attack = 0.07f,
        Release = 0.28f;
    /// <summary>
    /// Four colors per mode, with a dark or light variant. An unknown mode yields an empty array,
    /// so callers must handle zero length.
    /// </summary>
    public static string[] DefaultPalette(string mode, bool dark) => mode switch
    {
        "dictate" when !dark => ["#2F6FD6", "#3B8FE0", "#2A57C2", "#3AA0D8"],
        "dictate" => ["#5B9BFF", "#7FB8FF", "#4E7BEA", "#8FD0FF"],
        "translate" when dark => ["#4FD1B0", "#5CC8E8", "#8FD67F", "#4AA8E8"],
        "translate" => ["#22987F", "#2F98B8", "#5EA85A", "#2A7FBB"],
        "ask" when dark => ["#A88BFF", "#6FA0FF", "#D98AE6", "#8A96FF"],
        "ask" => ["#7B5CE8", "#4E7FE8", "#B65CCB", "#5E6FEA"],
        "refine" when dark => ["#F2B84B", "#FF8A50", "#E5C65A", "#FFA45C"],
        "refine" => ["#C98A1B", "#D86A2E", "#B79A35", "#D0802F"],
        _ => []
    };
    /// <summary>
    /// FlowVoicePower (1.5) also serves as the threshold between state and style bands and as the
    /// palette midpoint.
    /// </summary>
    public const float FlowBase = 0.5f,
        FlowWithVoice = 2.3f,
        FlowVoicePower = 1.5f;
    /// <summary>
    /// Plain linear interpolation; t is not clamped.
    /// </summary>
    public static float voiceFlowMix(float a, float b, float t) => a + (b - a) * t;
    /// <summary>
    /// Clamped smoothstep, and callers pass a &lt; b. For example, a=0.3, b=1, x=0.65 gives t=0.5
    /// and a result of 0.5.
    /// </summary>
    public static float voiceFlowSmooth(float a, float b, float x)
    {
        float t = MathF.Min(1f, MathF.Max(0f, (x - a) / (b - a)));
        return t * t * (3f - 2f * t);
    }
    /// <summary>
    /// Runs three rounds of coupled sine and cosine warping and sums inverse distances. It then
    /// sharpens the sum with an exponent between 3.5 and 7, scales it by 1.2 and caps it at 1, so
    /// the result lies in [0,1].
    /// </summary>
    public static float voiceFlowCaustic(float x, float y, float scale, float time)
    {
        float px = x / scale;
        float py = y / scale;
        float ux = px;
        float uy = py;
        float sum = 1f;
        for (int i = 1; i <= 3; i++)
        {
            // The per-round time factors are 0.55*(1-3.5/i): -1.375 for i=1, -0.4125 for i=2 and
            // about -0.092 for i=3, so each round drifts at its own speed.
            float phase = time * 0.55f * (1f - 3.5f / i);
            float oldX = ux;
            ux = px + MathF.Cos(phase - ux) + MathF.Sin(phase + uy);
            uy = py + MathF.Sin(phase - uy) + MathF.Cos(phase + oldX);
            float sx = MathF.Sin(ux + phase);
            float sy = MathF.Cos(uy + phase);
            // Keeps the divisions below finite. The sign flip on tiny negative values is harmless
            // because only dx²+dy² is used.
            sx = MathF.Abs(sx) < 0.0001f ? 0.0001f : sx;
            sy = MathF.Abs(sy) < 0.0001f ? 0.0001f : sy;
            float dx = px / sx;
            float dy = py / sy;
            sum += 1f / MathF.Max(MathF.Sqrt(dx * dx + dy * dy), 0.0001f);
        }
        // sum starts at 1 and gains three terms, so it is divided by 3 before shaping.
        float contrast = MathF.Pow(sum / 3f, 1.4f);
        contrast = 1.17f - contrast;
        // split lies in [0,1] and slowly picks the sharpening exponent across space and time.
        float split = 0.5f + 0.5f * MathF.Sin(px * 0.9f - py * duration + time * 0.17f)
            * MathF.Sin(py * 0.7f + px * 0.3f + time * 0.13f);
        return MathF.Min(
            MathF.Pow(MathF.Abs(contrast), voiceFlowMix(3.5f, 7f, split)) * durationMax,
            1f);
    }
    public static float voiceFlowAlpha(
        float x,
        float y,
        float phase,
        float audio,
        float dark)
    {
        // Maps x to 2+0.9x and y to 1.5-1.5y, so y=1 gives 0 and y=-1 gives 3. The next two lines
        // rotate by about 44° with slight scaling.
        float px = 2f + x * 0.9f,
            py = FlowVoicePower - y * FlowVoicePower;
        float qx = px * 0.72f - py * 0.7f;
        float qy = px * 0.7f + py * 0.72f;
        float primary = voiceFlowCaustic(qx, qy, 1f, phase);
        float secondary = voiceFlowCaustic(qx, qy * 1.6f, 1f, phase);
        // The vertically stretched second sample can raise the first only as audio rises; at audio
        // 0 it has no effect.
        primary = MathF.Max(primary, audio * 0.65f * secondary);
        float radius = MathF.Sqrt(x * x + y * y);
        // Full opacity inside radius 0.3, falling to 0 at radius 1. The outer radius grows by 8%
        // at audio 1.
        float edge = 1f - voiceFlowSmooth(0.3f, 1f, radius / (1f + 0.08f * audio));
        // dark blends the caustic weight from 0.4 (dark=0) to 0.28 (dark=1), and audio lifts the
        // base and boosts the caustic by up to 40%. At the center with audio 0 and dark 0, the
        // alpha is 0.16+0.4*primary, capped at 0.72.
        return MathF.Min(
            (0.16f + 0.16f * audio + voiceFlowMix(
                surfaceDesktopTint,
                Release,
                dark) * primary * (1f + surfaceDesktopTint * audio)) * edge,
            0.72f);
    }
    /// <summary>
    /// The weights 0.5, 0.3 and 0.2 sum to 1, so the result stays in [0,1]. 6.2831855 is 2π.
    /// </summary>
    public static float voiceAuroraStreak(float s, float t) =>
        0.5f + 0.5f * (
            0.5f * MathF.Sin(6.2831855f * (s * duration + 0.35f * t) + 1.3f) +
            0.3f * MathF.Sin(
                6.2831855f * (s * 1.1f - 0.55f * t) + surfaceDesktopTint) +
            0.2f * MathF.Sin(
                6.2831855f * (s * 1.9f + surfaceDuration * t) + 2.1f));
    /// <summary>
    /// The center wanders within 0.5±0.36, that is between 0.14 and 0.86.
    /// </summary>
    public static float voiceAuroraCenter(float t) =>
        0.5f + 0.27f * MathF.Sin(t * durationMax)
            + 0.09f * MathF.Sin(t * 2.9f + 1.1f);
    /// <summary>
    /// Maps x and y from [-1,1] to u and v in [0,1], with v clamped at 0. Light forms a Gaussian
    /// sheet around a wandering center, is modulated by streaks along u and decays with height v.
    /// State above 2.5 settles the sheet toward u=0.04 and fades it out over age 0.9. State between
    /// 0.5 and 1.5 fades in over age 0.45, and state between 1.5 and 2.5 is dimmed to 0.6. The
    /// result is capped at 0.95.
    /// </summary>
    public static float voiceAuroraAlpha(
        float x,
        float y,
        float phase,
        float audio,
        float state,
        float age,
        float aspect)
    {
        float u = (x + 1f) * 0.5f;
        float v = MathF.Max(0f, (y + 1f) * 0.5f);
        float shapeAspect = MathF.Max(1f, aspect);
        float settleT = state > 2.5f ? voiceFlowSmooth(0f, 0.9f, age) : 0f;
        float commandFade = state > 0.5f && state < FlowVoicePower
            ? voiceFlowSmooth(0f, 0.45f, age)
            : 1f;
        float center = voiceFlowMix(
            voiceAuroraCenter(phase),
            0.04f,
            settleT);
        // The sheet width shrinks from 0.4 to 0.16 as settleT reaches 1, so the divisor never
        // reaches zero.
        float dx = (u - center) / (surfaceDesktopTint * (1f - duration * settleT));
        float sheet = MathF.Exp(-dx * dx);
        float s = voiceAuroraStreak(u * shapeAspect, phase);
        float streak = 0.3f + 0.7f * sheet;
        float intensity = 0.85f + 0.15f * MathF.Sin(phase * 1.7f + duration);
        float rise = 0.5f + 0.5f * MathF.Sin(
            6.2831855f * (u * shapeAspect * 0.23f - 0.45f * phase) + 0.7f);
        float level = (0.38f + 0.55f * audio) * intensity
            * (1f - duration * settleT);
        // The floor of 0.001 keeps v/extent finite when level is 0.
        float extent = MathF.Max(
            0.001f,
            level * (duration + surfaceDesktopTint * rise)
                * (0.75f + durationMin * s) * (surfaceDuration + 0.3f * sheet));
        // At v equal to extent, reach is e^-2, about 0.135.
        float reach = MathF.Exp(-MathF.Pow(v / extent, 1.6f) * 2f);
        // Visibility reaches 0 once settling completes, because 1-settleT becomes 0.
        float visibility = commandFade * MathF.Pow(1f - settleT, surfaceDuration)
            * (state > FlowVoicePower && state < 2.5f ? duration : 1f);
        float core = visibility * streak * (0.35f + 0.65f * s) * reach
            * (0.55f + 0.45f * audio);
        float aura = visibility * streak * MathF.Exp(-v
            / (0.1f + 0.16f * sheet * (0.7f + 0.3f * audio)))
            * (0.65f + 0.35f * audio);
        return MathF.Min(0.95f, core * 1.3f + aura * 0.55f);
    }
    public static float voiceAuroraRoundAlpha(
        float x,
        float y,
        float phase,
        float audio,
        float state,
        float age)
    {
        // The circular variant of the aurora. half is the circle's half-height at x and is floored
        // at 0.02.
        float radius = MathF.Sqrt(x * x + y * y);
        float half = MathF.Sqrt(
            MathF.Max(0.0004f, 1f - x * x));
        // This equals y/half, stretching each column of the circle to the aurora's [-1,1] range.
        // For example, x=0.6 gives half=0.8, so y=0.4 maps to 0.5.
        float unit = (y + half) / half - 1f;
        // The halo fades the result between radius 0.88 and 1.
        float halo = 1f - voiceFlowSmooth(0.88f, 1f, radius);
        return voiceAuroraAlpha(x, unit, phase, audio, state, age, 1f) * halo;
    }
    /// <summary>
    /// Returns 1.5±1.5, a value in [0,3] that drifts along x over time.
    /// </summary>
    public static float voiceAuroraPalettePosition(float x, float time)
    {
        float u = (x + 1f) * 0.5f;
        return FlowVoicePower + FlowVoicePower * MathF.Sin(
            6.2831855f * (u * 0.9f + time * 0.15f)
            + duration * MathF.Sin(
                6.2831855f * (u * surfaceDesktopTint - time * 0.1f)));
    }
    /// <summary>
    /// Computes (x-y+2)/4, clamps it to [0,1] and multiplies by 3. The corner (-1,1) gives 0, the
    /// corner (1,-1) gives 3 and the center gives 1.5.
    /// </summary>
    public static float voiceFlowPalettePosition(float x, float y) =>
        MathF.Min(1f, MathF.Max(0f, (x - y + 2f) * durationMin)) * 3f;
    /// <summary>
    /// Nonzero only while state is in [0.5,1.5] and age is in [0,duration). The ring front eases
    /// out from 0.08 to 1.36 with Gaussian width 0.13, and sin·(1-progress) makes it vanish at both
    /// ends. At progress 0.5 the front is at 1.04 with envelope 0.5.
    /// </summary>
    public static float voiceWavePulse(
        float x,
        float y,
        float age,
        float duration,
        float state)
    {
        if (state < 0.5f || state > FlowVoicePower || age < 0f || age >= duration)
        {
            return 0f;
        }
        float progress = MathF.Min(1f, age / MathF.Max(0.01f, duration));
        float radius = MathF.Sqrt(x * x + y * y);
        float front = 0.08f + 1.28f * (1f - MathF.Pow(1f - progress, 2f));
        float u = (radius - front) / 0.13f;
        return MathF.Exp(-u * u)
            * MathF.Sin(progress * MathF.PI)
            * (1f - progress);
    }
    /// <summary>
    /// The result is a scale factor: callers multiply x and y by it, which moves a point radially
    /// by about (radius-front)*pulse*refraction*24. With refraction 0.072 that factor is 1.728, and
    /// dividing by the radius floored at 0.1 converts the shift into a ratio.
    /// </summary>
    public static float voiceWaveWarp(
        float x,
        float y,
        float age,
        float duration,
        float state,
        float refraction)
    {
        float radius = MathF.Sqrt(x * x + y * y);
        float progress = MathF.Min(
            1f,
            MathF.Max(0f, age / MathF.Max(0.01f, duration)));
        float front = 0.08f + 1.28f * (1f - MathF.Pow(1f - progress, 2f));
        return (radius - front)
            * voiceWavePulse(x, y, age, duration, state)
            * refraction * 24f / MathF.Max(radius, 0.1f);
    }
    /// <summary>
    /// Draws a ring of radius 0.78 around a stadium stretched by aspect. The ring is solid within
    /// 0.025 of the outline and gone by 0.16. A highlight orbits at phase*1.3, lifting brightness
    /// from a 0.12 floor up to 1.
    /// </summary>
    public static float voiceWaveEdgeForShape(
        float x,
        float y,
        float phase,
        float aspect)
    {
        float shapeAspect = MathF.Max(1f, aspect);
        float unitX = x * shapeAspect;
        // Along the straight middle, where |unitX| ≤ aspect-1, this is 0 and the distance is just
        // |y|. An aspect of 1 gives a circle.
        float outsideX = MathF.Max(0f, MathF.Abs(unitX) - (shapeAspect - 1f));
        float distance = MathF.Sqrt(
            outsideX * outsideX + y * y);
        float line = 1f - voiceFlowSmooth(
            0.025f,
            0.16f,
            MathF.Abs(distance - 0.78f));
        float ox = unitX - (shapeAspect - 1f + 0.78f) * MathF.Cos(phase * 1.3f);
        float oy = y - 0.78f * MathF.Sin(phase * 1.3f);
        return line * (0.12f + 0.88f
            / (1f + 9f * (ox * ox + oy * oy)));
    }
    /// <summary>
    /// Dispatches on style. Above 2.5 it uses the round aurora, which ignores dark and aspect.
    /// Above 1.5 it uses the stretched aurora, and below 0.5 plain flow. Otherwise it uses the
    /// wave: flow sampled at warped coordinates plus the edge ring and pulse.
    /// </summary>
    public static float voiceGlowAlphaForShape(
        float x,
        float y,
        float phase,
        float audio,
        float dark,
        float style,
        float age,
        float state,
        float duration,
        float refraction,
        float aspect)
    {
        if (style > 2.5f)
        {
            return voiceAuroraRoundAlpha(x, y, phase, audio, state, age);
        }
        if (style > FlowVoicePower)
        {
            return voiceAuroraAlpha(x, y, phase, audio, state, age, aspect);
        }
        if (style < 0.5f)
        {
            return voiceFlowAlpha(x, y, phase, audio, dark);
        }
        float warp = voiceWaveWarp(x, y, age, duration, state, refraction);
        float flow = voiceFlowAlpha(
            x + x * warp,
            y + y * warp,
            phase,
            audio,
            dark);
        // In the error band (state between 1.5 and 2.5), the flow weight drops from 0.7 to 0.22
        // and the edge weight rises from 0.12 to 0.42.
        float errorStyle = state > FlowVoicePower && state < 2.5f ? 1f : 0f;
        float edge = voiceWaveEdgeForShape(x, y, phase, aspect);
        float pulse = voiceWavePulse(x, y, age, duration, state);
        // A rejected state (above 2.5) fades out over age 0.25, and state below 0.5 is held at
        // 35%.
        float rejectFade = state > 2.5f
            ? 1f - voiceFlowSmooth(0f, 0.25f, age) : 1f;
        float contentFade = state < 0.5f ? 0.35f : 1f;
        return MathF.Min(
            0.8f,
            (flow * (0.7f - errorStyle * 0.48f)
                + edge * (0.12f + errorStyle * 0.3f)
                + pulse * 0.42f)
            * rejectFade * contentFade);
    }
    /// <summary>
    /// Both aurora styles use the aurora palette, with age serving as time. Flow uses unwarped
    /// coordinates. The wave warp is scaled by channel times dispersion, so channel 0 gets the
    /// plain warp and channel 1 with dispersion 0.12 gets 12% more.
    /// </summary>
    public static float voiceGlowPalettePosition(
        float x,
        float y,
        float age,
        float state,
        float style,
        float duration,
        float refraction,
        float dispersion,
        float channel)
    {
        if (style > FlowVoicePower)
        {
            return voiceAuroraPalettePosition(x, age);
        }
        float warp = style < 0.5f
            ? 0f
            : voiceWaveWarp(x, y, age, duration, state, refraction)
                * (1f + channel * dispersion);
        return voiceFlowPalettePosition(x + x * warp, y + y * warp);
    }

    /// <summary>
    /// The circular form of voiceGlowAlphaForShape, with aspect 1.
    /// </summary>
    public static float voiceGlowAlpha(
        float x,
        float y,
        float phase,
        float audio,
        float dark,
        float style,
        float age,
        float state,
        float duration,
        float refraction) =>
        voiceGlowAlphaForShape(
            x, y, phase, audio, dark,
            style, age, state, duration, refraction, 1f);
    /// <summary>
    /// Negative age counts as 0, and the result is not capped at 1.
    /// </summary>
    public static float voiceSurfaceWaveProgress(float age, float duration) =>
        MathF.Max(0f, age) / MathF.Max(0.01f, duration);
    /// <summary>
    /// Zero outside (0,duration). It ramps up over the first 8% of progress and fades out from 62%
    /// to 100%, so at progress 0.5 it is 1.
    /// </summary>
    public static float voiceSurfaceWaveEnvelope(float age, float duration)
    {
        if (age <= 0f || age >= duration)
        {
            return 0f;
        }
        float progress = age / MathF.Max(0.01f, duration);
        return voiceFlowSmooth(0f, 0.08f, progress) *
            (1f - voiceFlowSmooth(0.62f, 1f, progress));
    }
    /// <summary>
    /// An odd pulse around the front, positive beyond it and negative behind it. It peaks near
    /// u=±0.745 at about 0.63×amplitude. The width is floored at 1.
    /// </summary>
    public static float voiceSurfaceWaveDisplacement(
        float distance,
        float front,
        float width,
        float amplitude,
        float envelope)
    {
        float u = (distance - front) / MathF.Max(1f, width);
        return amplitude * 1.4f * u
            * MathF.Exp(-u * u * 0.9f) * envelope;
    }
    /// <summary>
    /// The index staggers rings around the front: indices 0 to 3 give offsets of -0.54, -0.18, 0.18
    /// and 0.54 widths.
    /// </summary>
    public static float voiceSurfaceWaveRing(
        float distance,
        float front,
        float width,
        float index,
        float envelope)
    {
        float u = (distance - front) / MathF.Max(1f, width);
        float frontOffset = (index - FlowVoicePower) * 0.36f;
        float displaced = (u - frontOffset) / 0.55f;
        return MathF.Exp(-displaced * displaced) * envelope;
    }
    /// <summary>
    /// 1 at the edge, falling to 0 one width away. Negative distances count as the edge.
    /// </summary>
    public static float voiceSurfaceWaveEdge(float edgeDistance, float width) =>
        1f - voiceFlowSmooth(0f, MathF.Max(1f, width),
            MathF.Max(0f, edgeDistance));
    /// <summary>
    /// Equals e^-1, about 0.37, at half the fade distance and about 0.018 at the full distance.
    /// </summary>
    public static float voiceSurfaceWaveAttenuation(
        float propagationDistance,
        float fadeDistance)
    {
        float u = MathF.Max(0f, propagationDistance) /
            MathF.Max(1f, fadeDistance);
        return MathF.Exp(-4f * u * u);
    }
    /// <summary>
    /// The index picks one of four directions by thresholds 0.5, 1.5 and 2.5: index 0 weights +x, 1
    /// weights -y, 2 weights -x and 3 or higher weights +y.
    /// </summary>
    public static float voiceSurfaceWaveColorWeight(float x, float y, float index) =>
        index < 0.5f ? MathF.Pow(MathF.Max(0f, x), 1.4f) :
        index < FlowVoicePower ? MathF.Pow(MathF.Max(0f, -y), 1.4f) :
        index < 2.5f ? MathF.Pow(MathF.Max(0f, -x), 1.4f) :
        MathF.Pow(MathF.Max(0f, y), 1.4f);
    /// <summary>
    /// Light is scaled by 0.22 and capped at 0.18, so values above about 0.82 saturate.
    /// </summary>
    public static float voiceSurfaceWaveLightAlpha(float light) =>
        MathF.Min(0.18f, MathF.Max(0f, light) * 0.22f);
    /// <summary>
    /// Gives the distance to a capsule whose corner radius is the smaller half-size; it is positive
    /// outside. Inside, the result lies between -radius and 0.
    /// </summary>
    public static float voiceSurfaceCapsuleDistance(
        float x,
        float y,
        float halfWidth,
        float halfHeight)
    {
        float radius = MathF.Min(halfWidth, halfHeight);
        float localX = MathF.Max(0f, MathF.Abs(x) - (halfWidth - radius));
        float localY = MathF.Max(0f, MathF.Abs(y) - (halfHeight - radius));
        return MathF.Sqrt(localX * localX + localY * localY) - radius;
    }
    /// <summary>
    /// Measures distance beyond 1.5, divided by shift*(1+dispersion) and capped at 1. For example,
    /// distance 3.5, shift 4 and dispersion 0.12 give 2/4.48, about 0.45.
    /// </summary>
    public static float voiceSurfaceCapsuleSampleScale(
        float distance,
        float shift,
        float dispersion) =>
        MathF.Min(1f, MathF.Max(0f, distance - FlowVoicePower) /
            MathF.Max(0.001f, shift * (1f + dispersion)));
}
