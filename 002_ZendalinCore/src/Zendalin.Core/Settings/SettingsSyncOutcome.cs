using System.Collections.Generic;

namespace Zendalin.Core.Settings;

/// <summary>
/// The result of one settings sync round: its status, the settings adopted from the
/// other device, the settings pushed, and whether a failed round may be retried.
/// </summary>
public sealed record SettingsSyncOutcome(
    SettingsSyncStatus Status,
    IReadOnlyList<AdoptedSetting> Adopted,
    IReadOnlyList<string> Pushed,
    bool Retryable = false)
{
    /// <summary>An outcome that adopted and pushed nothing.</summary>
    public static SettingsSyncOutcome Of(SettingsSyncStatus status, bool retryable = false) =>
        new(status, [], [], retryable);
}

/// <summary>
/// A setting this device adopted from the other, with its apply disposition, and the
/// entry's own text before and after.
/// </summary>
public sealed record AdoptedSetting(string Id, string Apply, string OldValue, string NewValue);
