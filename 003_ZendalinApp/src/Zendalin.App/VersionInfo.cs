/*
 * Resolves the entry assembly's build identity once, at type initialization, and derives display
 * strings from it. The informational version is split at '+' into a version part and a build tag,
 * optionally paired with the assembly revision as a build number. An update public key is read
 * from assembly metadata.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Zendalin.App;


/// <summary>
/// The single build-identity capability: informational version, semantic version and
/// optional build number of the entry assembly.
/// </summary>
internal static class VersionInfo
{
    /// <summary>
    /// Falls back from the informational version to the assembly version, then to a fixed text, so
    /// Display is never null.
    /// </summary>
    private static readonly string display =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
        ?? "未知";

    private static readonly string? build = Assembly.GetEntryAssembly()?.GetName().Version is { Revision: > 0 } v ? v.Revision.ToString() : null;
    private static readonly string? updatePublicKey =
        Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == "ZendalinUpdatePublicKey")?.Value is { Length: > 0 } key ? key : null;

    internal static string Display => display;

    internal static string? Build => build;

    internal static string? UpdatePublicKey => updatePublicKey;

    internal static string Semantic => VersionOnly;

    internal static string Marketing
    {
        get
        {
            return Build != null
                ? VersionOnly + " (" + Build + ")"
                : VersionOnly;
        }
    }

    internal static string VersionOnly
    {
        get
        {
            int p = Display.IndexOf('+');
            // "1.2.0+c921fb2abc" gives "1.2.0"; a string without '+' is returned whole.
            return p < 0 ? Display : Display[..p];
        }
    }

    /// <summary>Compact build stamp for UI, e.g. "0.1.0+c921fb2" (short SHA truncated to 7).</summary>
    internal static string Short => Strip(Display);

    private static string Strip(string info)
    {
        int plus = info.IndexOf('+');
        if (plus < 0) return info;
        string tail = info[(plus + 1)..];
        // "1.2.0+c921fb2abcdef" becomes "1.2.0+c921fb2"; tags of seven characters or fewer are
        // left unchanged.
        return tail.Length > 7 ? info[..plus] + "+" + tail[..7] : info;
    }
}
