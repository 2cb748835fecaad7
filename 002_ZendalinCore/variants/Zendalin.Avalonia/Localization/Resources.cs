/*
 * Builds the English string table on first read and reuses it afterward.
 */
using System.Collections.Generic;

namespace Zendalin.Avalonia.Localization;

internal static partial class Resources
{
    /// <summary>
    /// Stays null until English is first read.
    /// </summary>
    private static Dictionary<string, string>? _en;
    internal static Dictionary<string, string> English => _en ??= BuildEnglish();
}
