/*
 * Contract for reading, setting, clearing and conditionally renewing the stored session token.
 */
namespace Zendalin.Core;

/// <summary>登录凭证的存放处。</summary>
public interface ISessionTokenStore
{
    StoredToken? Get();

    void Set(StoredToken token);

    void Clear();

    /// <summary>只在当前凭证仍是发请求时那一个时换成续期后的凭证。</summary>
    bool TryRenew(string requestToken, string renewedToken, double expiresAt);

    string SessionToken();
}
