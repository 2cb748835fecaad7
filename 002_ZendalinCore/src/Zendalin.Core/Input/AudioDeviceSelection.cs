using System.Collections.Generic;

namespace Zendalin.Core.Input;

/// <summary>
/// The microphone capture setting persists a device NAME and re-resolves the index
/// every session, so an inserted microphone that shifts the device indices cannot move
/// the choice onto another device. Names compare ordinally after trimming.
/// </summary>
public static class AudioDeviceSelection
{
    /// <summary>Unknown or absent device: let the recorder choose the system default input.</summary>
    public const int SystemDefaultIndex = -1;

    /// <summary>The recorder device for a preferred name: the exact match, or SystemDefaultIndex.</summary>
    public static int ResolveIndex(IReadOnlyList<string> deviceNames, string? preferredName)
    {
        // A null preference counts as empty, which means the system default.
        var wanted = (preferredName ?? "").Trim();
        if (wanted.Length == 0) { return SystemDefaultIndex; }
        for (var i = 0; i < deviceNames.Count; i++)
        {
            // A null device name trims to empty and never matches, because an empty preference has
            // already returned. With duplicate names the lowest index wins.
            if (string.Equals((deviceNames[i] ?? "").Trim(), wanted, System.StringComparison.Ordinal))
            {
                return i;
            }
        }
        // An absent named device also yields the default, so only IsAvailable tells it apart from
        // an empty preference.
        return SystemDefaultIndex;
    }

    /// <summary>Whether the preferred device is present right now (an empty preference always
    /// is: it means the system default).</summary>
    public static bool IsAvailable(IReadOnlyList<string> deviceNames, string? preferredName)
    {
        var wanted = (preferredName ?? "").Trim();
        if (wanted.Length == 0) { return true; }
        foreach (var name in deviceNames)
        {
            if (string.Equals((name ?? "").Trim(), wanted, System.StringComparison.Ordinal)) { return true; }
        }
        return false;
    }
}
