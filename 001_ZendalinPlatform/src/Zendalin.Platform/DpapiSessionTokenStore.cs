/*
 * Keeps one session token in a file encrypted with Windows DPAPI for the current user plus fixed
 * entropy, and caches the decoded token after the first read. Get loads lazily once. Set and Clear
 * update the file and the cache together. TryRenew writes a renewed token only when
 * SessionRenewal.Replacement returns one. SessionToken turns a missing or expired token into a
 * SessionTokenException. A file that can't be decrypted or decoded is deleted and treated as
 * absent.
 */
using System.IO;
using System.Security.Cryptography;
using Zendalin.Core;

namespace Zendalin.Platform;

public sealed class DpapiSessionTokenStore : ISessionTokenStore
{
	/// <summary>
	/// The same entropy must be passed to Protect and Unprotect; changing these bytes makes
	/// existing files undecryptable, and ReadFromDisk then deletes them.
	/// </summary>
	private static readonly byte[] Entropy = "zendalin.session.v1"u8.ToArray();

	private readonly string _path;

	private readonly Lock _lock;

	private StoredToken? _cached;

	/// <summary>
	/// Separates "not read yet" from "read and found nothing", so a missing file is not checked
	/// again on every Get.
	/// </summary>
	private bool _loaded;

	public string Path => _path;

	public DpapiSessionTokenStore(string? path = null)
	{
		_lock = new Lock();
		_path = path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zendalin", "session.bin");
	}

	public StoredToken? Get()
	{
		using Lock.Scope scope = _lock.EnterScope();
		if (_loaded)
		{
			return _cached;
		}
		_loaded = true;
		_cached = ReadFromDisk();
		return _cached;
	}

	public void Set(StoredToken token)
	{
		using Lock.Scope scope = _lock.EnterScope();
		string path = System.IO.Path.GetDirectoryName(_path);
		if (!string.IsNullOrEmpty(path))
		{
			Directory.CreateDirectory(path);
		}
		byte[] bytes = ProtectedData.Protect(SessionTokenCodec.Encode(token), Entropy, DataProtectionScope.CurrentUser);
		File.WriteAllBytes(_path, bytes);
		_cached = token;
		_loaded = true;
	}

	public void Clear()
	{
		using Lock.Scope scope = _lock.EnterScope();
		try
		{
			if (File.Exists(_path))
			{
				File.Delete(_path);
			}
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
		// The cache is emptied even when deleting the file failed.
		_cached = null;
		_loaded = true;
	}

	public bool TryRenew(string requestToken, string renewedToken, double expiresAt)
	{
		using Lock.Scope scope = _lock.EnterScope();
		// Get and Set take the same lock again; the .NET Lock lets the holding thread reenter, so
		// reading and replacing happen as one step.
		StoredToken replacement = SessionRenewal.Replacement(Get(), requestToken, renewedToken, expiresAt);
		if (replacement is null)
		{
			return false;
		}
		Set(replacement);
		return true;
	}

	public string SessionToken()
	{
		StoredToken storedToken = Get();
		if (storedToken is null)
		{
			throw new SessionTokenException(SessionTokenError.Missing);
		}
		// Compared in Unix seconds; a token expiring exactly now counts as expired.
		if (storedToken.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
		{
			throw new SessionTokenException(SessionTokenError.Expired);
		}
		return storedToken.Token;
	}

	private StoredToken? ReadFromDisk()
	{
		byte[] protectedData;
		try
		{
			if (!File.Exists(_path))
			{
				return null;
			}
			protectedData = File.ReadAllBytes(_path);
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
		try
		{
			StoredToken storedToken = SessionTokenCodec.Decode(ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser));
			if (storedToken is null)
			{
				DeleteUnreadableFile();
			}
			return storedToken;
		}
		catch (CryptographicException)
		{
			DeleteUnreadableFile();
			return null;
		}
	}

	private void DeleteUnreadableFile()
	{
		try
		{
			File.Delete(_path);
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}
}
