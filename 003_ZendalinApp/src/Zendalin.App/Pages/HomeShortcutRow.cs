/*
 * Holds one shortcut row's title, keycap labels and hint text.
 */
using System.Collections.Generic;

namespace Zendalin.App.Pages;

public sealed record HomeShortcutRow(
    string Title,
    IReadOnlyList<string> Keys,
    string Hint);
