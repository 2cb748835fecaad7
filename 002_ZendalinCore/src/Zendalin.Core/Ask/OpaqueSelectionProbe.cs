namespace Zendalin.Core.Ask;

/// <summary>
/// The rules of a just-in-time selection read, by one synthesized copy, for host
/// surfaces that publish no readable selection — the counterpart to
/// <see cref="SayItEditSource"/>, which reads whole fields, not the user's range.
/// </summary>
public static class OpaqueSelectionProbe
{
    /// <summary>
    /// The process names of the hosts the probe may run on, compared case-insensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> ProcessNames = new HashSet<string>(
    [
        "WeChat",
        "Weixin",
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the probe may run an opaque-selection read at all — checked before
    /// anything is captured or pressed.
    /// </summary>
    /// <param name="isSayIt">Whether the turn is a Say-it.</param>
    /// <param name="focusUnreadable">Whether the focused element could not be read.</param>
    /// <param name="processName">The settled target's process name.</param>
    /// <param name="isOwnProcess">Whether that process is this one — a copy is never aimed
    /// at our own windows.</param>
    public static bool ShouldProbe(
        bool isSayIt, bool focusUnreadable, string? processName, bool isOwnProcess) =>
        isSayIt && focusUnreadable && !isOwnProcess
        && processName is not null && ProcessNames.Contains(processName);

    /// <summary>
    /// The one upgrade the probe may buy: a changed result that holds text is the
    /// selection; anything else — unchanged, empty, whitespace — is "no selection",
    /// never a reason to fail the Say-it.
    /// </summary>
    public static string? SelectedText(bool changed, string? text) =>
        changed && !string.IsNullOrWhiteSpace(text) ? text : null;

    /// <summary>
    /// How long to wait for the user's modifier keys to be released before the copy is
    /// pressed.
    /// </summary>
    public static readonly TimeSpan ModifierReleaseTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The probe's copy budget: a clipboard change observed later than this is rejected,
    /// never used.
    /// </summary>
    public static readonly TimeSpan CopyTimeout = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// The baseline settle window: only a clipboard that has stopped changing this long
    /// is taken as the baseline.
    /// </summary>
    public static readonly TimeSpan SettleInterval = TimeSpan.FromMilliseconds(30);

    /// <summary>
    /// How often the clipboard sequence number is polled.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(15);

    /// <summary>The overall budget for awaiting the probe's answer.</summary>
    public static readonly TimeSpan AwaitBudget = TimeSpan.FromSeconds(2);
}
