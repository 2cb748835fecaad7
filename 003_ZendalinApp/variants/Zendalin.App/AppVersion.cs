/*
 * Reads the entry assembly's version attributes once into static properties and derives display
 * forms from them. Display falls back to the numeric assembly version, then to a fixed
 * placeholder. The semantic, marketing and short forms all split Display at its first '+'.
 * Marketing reads Build and Display, which are declared earlier and so initialized first.
 */
using System.Linq;
using System.Reflection;

namespace Zendalin.App;

/// <summary>程序版本信息。</summary>
internal static class AppVersion
{
    /// <summary>完整信息版本，可能含 +commit 后缀。</summary>
    internal static string Display { get; } =
        Assembly.GetEntryAssembly()?
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
        ?? "未知";

    internal static string? Build { get; } = Assembly.GetEntryAssembly()?.GetName().Version is { Revision: > 0 } v
        ? v.Revision.ToString() : null;

    /// <summary>自更新公钥，取自程序集元数据 ZendalinUpdatePublicKey；为空时为 null。</summary>
    internal static string? UpdatePublicKey { get; } = Assembly.GetEntryAssembly()?
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "ZendalinUpdatePublicKey")?.Value
        is { Length: > 0 } k ? k : null;

    /// <summary>去掉 +commit 后缀的版本号。</summary>
    internal static string Semantic => VersionOnly;

    /// <summary>营销版本号：纯版本号，有构建号时附 " (构建号)"。</summary>
    internal static string Marketing { get; } = Build is { } b ? VersionOnly + " (" + b + ")" : VersionOnly;

    /// <summary>完整版本，+commit 后缀截为 7 位。</summary>
    internal static string Short { get; } = Shorten(Display);

    private static string Shorten(string full)
    {
        int plus = full.IndexOf('+');
        if (plus < 0) return full;
        string sha = full[(plus + 1)..];
        // Example: "1.2.0+abcdef1234" becomes "1.2.0+abcdef1", while a suffix of seven or fewer
        // characters leaves the string unchanged.
        return sha.Length > 7 ? full[..plus] + "+" + sha[..7] : full;
    }

    /// <summary>InformationalVersion 去掉 +commit 后的纯版本号。</summary>
    private static string VersionOnly
    {
        get
        {
            // Recomputed on each access: "1.2.0+abc" gives "1.2.0", and a string without '+' is
            // returned whole.
            int plus = Display.IndexOf('+');
            return plus >= 0 ? Display[..plus] : Display;
        }
    }
}
