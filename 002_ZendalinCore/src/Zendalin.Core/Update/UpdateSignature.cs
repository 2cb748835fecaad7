/*
 * Checks that an update manifest was signed with the configured ECDSA key. The key is a base64
 * SubjectPublicKeyInfo, and the signature is a base64 SHA-256 ECDSA signature over the manifest's
 * signing payload.
 */
using System.Security.Cryptography;
using Zendalin.Core.Processes;

namespace Zendalin.Core.Update;

/// <summary>更新清单的签名校验。</summary>
public static class UpdateSignature
{
    public static bool IsConfigured(string publicKey)
        => !string.IsNullOrWhiteSpace(publicKey);

    public static bool Verify(UpdateManifest manifest, string publicKey)
    {
        // A null manifest or a blank key gives false rather than an exception.
        if (manifest is null || !IsConfigured(publicKey)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(manifest.SigningPayloadBytes(),
                Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256);
        }
        catch (InvalidOperationException p)
        {
            // Malformed key, signature or payload errors become false unless IsCancellation
            // reports true. Exception types not listed here still propagate.
            if (p.IsCancellation()) throw;
        }
        catch (FormatException p)
        {
            if (p.IsCancellation()) throw;
        }
        catch (CryptographicException c)
        {
            if (c.IsCancellation()) throw;
        }
        catch (ArgumentException a)
        {
            if (a.IsCancellation()) throw;
        }

        return false;
    }
}
