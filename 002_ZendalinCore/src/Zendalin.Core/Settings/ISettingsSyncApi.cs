/*
 * Contract to pull an account's settings and to push a batch of string changes tagged with a
 * mutation id, both cancellable.
 */
namespace Zendalin.Core.Settings;

/// <summary>设置云同步的服务端接口。</summary>
public interface ISettingsSyncApi
{
    Task<RemoteSettings> PullSettingsAsync(string account, CancellationToken ct);

    Task<SettingsPushResult> PushSettingsAsync(string account, string mutationId,
        IReadOnlyDictionary<string, string> changes, CancellationToken ct);
}
