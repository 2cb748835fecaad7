/*
 * Builds the value sent in the device-name header. It trims the name, substitutes DeviceIdentity's
 * fallback name when the result is blank, and caps it at 60 text elements. It then percent-encodes
 * every UTF-8 byte outside the unreserved ASCII set.
 */
using System;
using System.Globalization;
using System.Text;

namespace Zendalin.Core.Pro;

/// <summary>请求设备身份 headers（<c>X-Zendalin-Device</c> / <c>X-Zendalin-Device-Name</c>）的共享常量
/// （对应 macOS 的 <c>DeviceIdentity.attach</c>）。</summary>
public static class DeviceHeaders
{
    public const string Device = "X-Zendalin-Device";
    public const string DeviceName = "X-Zendalin-Device-Name";

    /// <summary>取名最多 60 个字素（照搬 macOS <c>maxNameLength</c>）。</summary>
    public const int MaxNameLength = 60;

    /// <summary>设备名 header 值的编码规则：
    /// 取名 → 空/全空白回退 → 按字素计数截断到 <see cref="MaxNameLength"/> → 仅保留
    /// ASCII <c>[A-Za-z0-9._~-]</c>，其余 UTF-8 每字节 <c>%XX</c>。</summary>
    public static string EncodedName(string? name)
    {
        string trimmed = (name ?? "").Trim();
        // Null, empty and all-whitespace names all trim to length 0, so each of them gets the
        // fallback.
        string fallback = trimmed.Length == 0 ? DeviceIdentity.PlatformFallbackName : trimmed;

        // Counting text elements keeps emoji and combined characters whole, so the cap cuts only
        // at element boundaries.
        var info = new StringInfo(fallback);
        string capped = info.LengthInTextElements > MaxNameLength
            ? info.SubstringByTextElements(0, MaxNameLength)
            : fallback;

        var sb = new StringBuilder(capped.Length * 3);
        foreach (byte b in Encoding.UTF8.GetBytes(capped))
        {
            // Each byte of 0x80 or above becomes a char outside the pass set, so multibyte
            // characters are always escaped; for example, "é" (bytes C3 A9) becomes "%C3%A9" and a
            // space becomes "%20".
            char c = (char)b;
            bool pass = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                            or '-' or '.' or '_' or '~';
            if (pass)
                sb.Append(c);
            else
                sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
