using System;
using System.Linq;

namespace Zendalin.Core.Pro;

/// <summary>
/// 设备身份——对应 macOS 的 <c>DeviceIdentity.swift</c>。<para/>
/// <see cref="Id"/> 为 UUID 的字符串形态，首次惰性生成并持久化；
/// <see cref="Name"/> 为系统主机名。
/// </summary>
public sealed record DeviceIdentity(string Id, string Name)
{
    /// <summary>取不到主机名时的兜底名。</summary>
    public const string PlatformFallbackName = "Windows 电脑";

    /// <summary>id 的宽松校验：长度 8–64，仅字母、数字与连字符。</summary>
    public static bool IsValidId(string? id)
    {
        // Only the character set is checked, not the UUID layout. Any stored value of 8–64
        // letters, digits and hyphens is kept as it is.
        return id is not null
               && id.Length is >= 8 and <= 64
               && id.All(IsHyphenatedUuidChar);
    }

    private static bool IsHyphenatedUuidChar(char c)
    {
        return c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-';
    }

    /// <summary>
    /// 确保存在可用的 identity id。已有合法值 → 返回；缺失 / 损坏 →
    /// 生成随机 UUID 并写回 preferences，返回新值。
    /// </summary>
    public static string ResolveId(
        Zendalin.Core.Preferences.IPreferenceStore prefs,
        Func<Guid>? newGuid = null)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        string? existing = prefs.Load().String("zendalin.windows.deviceId");
        if (IsValidId(existing))
        {
            return existing!;
        }
        // The "D" format gives 36 lowercase hex digits and hyphens, so a generated id always
        // passes IsValidId.
        string generated = (newGuid?.Invoke() ?? Guid.NewGuid()).ToString("D");
        // Writing back keeps the id stable across launches and replaces a missing or malformed
        // stored value.
        prefs.Update(b => b.With("zendalin.windows.deviceId", generated));
        return generated;
    }

    /// <summary>
    /// 主机名：<c>machineName</c> 是注入的系统取名回调（生产 = <c>System.Environment.MachineName</c>）；
    /// 抛错 / 空白 → <see cref="PlatformFallbackName"/>。
    /// </summary>
    public static string ResolveName(Func<string> machineName)
    {
        try
        {
            // A null result from the callback counts as blank. Surrounding whitespace is trimmed
            // from the returned name.
            string? raw = machineName()?.Trim();
            return string.IsNullOrEmpty(raw) ? PlatformFallbackName : raw!;
        }
        catch (Exception)
        {
            // Any exception from the callback falls back, so this method never throws.
            return PlatformFallbackName;
        }
    }

    /// <summary>id + name 一次解析（持久化 id + <see cref="System.Environment.MachineName"/>）。</summary>
    public static DeviceIdentity Resolve(Zendalin.Core.Preferences.IPreferenceStore prefs)
    {
        return new DeviceIdentity(ResolveId(prefs), ResolveName(() => System.Environment.MachineName));
    }

    /// <summary>只在内存里给一个全新 id + 兜底名，<b>不写持久化</b>。</summary>
    public static DeviceIdentity Ephemeral()
    {
        // Nothing is persisted, so each call returns a different id.
        return new DeviceIdentity(Guid.NewGuid().ToString("D"), PlatformFallbackName);
    }
}
