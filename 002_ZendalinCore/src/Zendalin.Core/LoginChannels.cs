/*
 * Record of bound login channels; the shared None instance has every channel unset.
 */
namespace Zendalin.Core;

/// <summary>账号已绑定的登录通道(/me 的 loginChannels)。</summary>
public sealed record LoginChannels(bool Apple, string? Email, string? Phone, bool Google = false)
{
    public static readonly LoginChannels None = new(false, null, null);
}
