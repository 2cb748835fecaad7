namespace Zendalin.Core.Pro;

/// <summary>
/// 会话身份的稳定 ID 与展示用名称。
/// Windows 无匿名 ID（Windows 不产出 UMID），ID 为壳自制 GUID。
/// </summary>
public sealed record DeviceIdentity(string Id, string Name)
{
    /// <summary>无 machineName / 读取异常时的回退名；绝不传空 name。</summary>
    public const string PlatformFallbackName = "Windows 电脑";

    /// <summary>GUID 形态：`[A-Za-z0-9-]{8,64}`。</summary>
    public static bool IsValidId(string? id) =>
        id is not null && id.Length is >= 8 and <= 64 && id.All(IsGuidChar);

    /// <summary>
    /// ASCII only; char.IsLetterOrDigit would also let through non-ASCII letters.
    /// </summary>
    private static bool IsGuidChar(char c) => c is
        >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-';

    /// <summary>
    /// 惰性解析并持久化设备 ID（键 `zendalin.windows.deviceId`）：已有合法值沿用，否则
    /// 生成 GUID 写回。<paramref name="newGuid"/> 供测试注入确定值。
    /// </summary>
    public static string ResolveId(Preferences.IPreferenceStore prefs, Func<Guid>? newGuid = null)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        var existing = prefs.Load().String("zendalin.windows.deviceId");
        // IsValidId returned true, so existing is non-null here.
        if (IsValidId(existing)) return existing!;

        // The "D" form is 36 characters, within 8–64, so the stored value passes IsValidId on the
        // next load.
        var fresh = (newGuid?.Invoke() ?? Guid.NewGuid()).ToString("D"); // 小写带连字符
        // Persisted before returning so later launches reuse this ID instead of minting a new one.
        prefs.Update(s => s.With("zendalin.windows.deviceId", fresh));
        return fresh;
    }

    /// <summary>
    /// 展示名：trim 后非空用之，否则回退 <see cref="PlatformFallbackName"/>。
    /// <paramref name="machineName"/> 供测试注入，读取抛异常或为 null 均视为空。
    /// </summary>
    public static string ResolveName(Func<string?> machineName)
    {
        try
        {
            // Trim makes a whitespace-only machine name fall back like an empty one.
            var trimmed = machineName()?.Trim();
            return string.IsNullOrEmpty(trimmed) ? PlatformFallbackName : trimmed;
        }
        catch (Exception)
        {
            // Any exception from the reader is swallowed, so a name is always returned.
            return PlatformFallbackName;
        }
    }

    /// <summary>本机身份：持久化的设备 ID + 机器名（空或读取失败回退 <see cref="PlatformFallbackName"/>）。</summary>
    public static DeviceIdentity Resolve(Preferences.IPreferenceStore prefs) =>
        new(ResolveId(prefs), ResolveName(() => Environment.MachineName));

    /// <summary>绝对回退身份：磁盘与环境侧读取全抛时本进程自用。</summary>
    public static DeviceIdentity Ephemeral() => new(Guid.NewGuid().ToString("D"), PlatformFallbackName);
}

/// <summary>请求通用头：设备 GUID 与设备名。</summary>
public static class DeviceHeaders
{
    public const string Device = "X-Zendalin-Device";
    public const string DeviceName = "X-Zendalin-Device-Name";
    /// <summary>设备名最多保留的文本图元数。</summary>
    public const int MaxNameLength = 60;

    /// <summary>
    /// trim 后超 <see cref="MaxNameLength"/> 个文本图元则截断，再 RFC 3986 全编码
    /// （<c>Uri.EscapeDataString</c>：非 ASCII / 空白 / 控制字符按 UTF-8 字节 %XX，
    /// <c>-_.~</c> 不编）。空回退 "Windows 电脑"，保证头值永不为空且纯 ASCII。
    /// </summary>
    public static string EncodedName(string? name)
    {
        var trimmed = (name ?? "").Trim();
        // Empty or whitespace input falls back, so the header value is never empty.
        var source = trimmed.Length == 0 ? DeviceIdentity.PlatformFallbackName : trimmed;
        // Clips by text elements so a combined emoji or accented letter is never split in half.
        var elements = new System.Globalization.StringInfo(source);
        var clipped = elements.LengthInTextElements > MaxNameLength
            ? elements.SubstringByTextElements(0, MaxNameLength)
            : source;
        // Each UTF-8 byte expands to at most three output characters ("%XX").
        var builder = new System.Text.StringBuilder(clipped.Length * 3);
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(clipped))
        {
            // Bytes of 0x80 and above never fall in these ASCII ranges, so every byte of a
            // multi-byte character is escaped. A 3-byte character becomes nine output characters.
            var c = (char)b;
            if ((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9')
                 || c is '-' or '.' or '_' or '~')
                builder.Append(c);
            else
                builder.Append('%').Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
}
