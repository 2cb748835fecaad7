/*
 * Covers UpdateManifest parsing and version comparison, changelog evaluation, and checking a
 * download against the manifest's size and SHA-256. It also checks which fields the manifest
 * signature covers. The manifest helper's defaults match the installer bytes, so each test changes
 * one field at a time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;
using Zendalin.Core.Update;

namespace Zendalin.Tests;

public class UpdateTests
{
    private static readonly byte[] Installer = "MZ Zendalin installer"u8.ToArray();

    private static string ManifestJson(string version = "1.4.0", long? size = null, string? sha256 = null) =>
        JsonSerializer.Serialize(new
        {
            version,
            build = "12",
            size = size ?? Installer.Length,
            url = "https://dl.example/Zendalin-1.4.0.exe",
            sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(Installer)),
            signature = "c2ln",
        });

    [Fact]
    public async Task ParsedManifestDecidesNewnessAndVerifiesTheDownload()
    {
        var manifest = UpdateManifest.Parse(ManifestJson())!;
        // Versions compare numerically part by part, and the build only breaks ties. So 1.10.0 is
        // newer than 1.4.0, while 1.4.0 build 11 is older than build 12.
        Assert.True(manifest.IsNewerThan("1.3.9", "99"));
        Assert.True(manifest.IsNewerThan("1.4.0", "11"));
        Assert.False(manifest.IsNewerThan("1.4.0", "12"));
        Assert.False(manifest.IsNewerThan("1.10.0", "1"));
        var changelog = ChangelogEntry.ParseList("""{"entries":[{"platform":"Windows","version":"1.5.0+7"}]}""");
        // The latest version keeps the +7 suffix written in the changelog.
        Assert.Equal("1.5.0+7", UpdateCheck.Evaluate(changelog, "1.4.0").LatestVersion);
        Assert.Equal(UpdateFileVerdict.Ok, await UpdateFileVerifier.VerifyAsync(new MemoryStream(Installer), manifest, default));
        // One extra byte or one flipped bit both fail verification.
        Assert.NotEqual(UpdateFileVerdict.Ok, await UpdateFileVerifier.VerifyAsync(new MemoryStream([.. Installer, 0]), manifest, default));
        byte[] tampered = [.. Installer];
        tampered[0] ^= 1;
        Assert.NotEqual(UpdateFileVerdict.Ok, await UpdateFileVerifier.VerifyAsync(new MemoryStream(tampered), manifest, default));
    }

    [Fact]
    public void MalformedManifestsAreRejected()
    {
        // Parsing returns null for a JSON array, truncated JSON, a zero size, a hash as short as
        // abc, or a non-numeric version.
        Assert.Null(UpdateManifest.Parse("[]"));
        Assert.Null(UpdateManifest.Parse("{"));
        Assert.Null(UpdateManifest.Parse(ManifestJson(size: 0)));
        Assert.Null(UpdateManifest.Parse(ManifestJson(sha256: "abc")));
        Assert.Null(UpdateManifest.Parse(ManifestJson(version: "beta")));
    }

    [Fact]
    public void SignatureCoversTheDownloadFields()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var manifest = UpdateManifest.Parse(ManifestJson())!;
        // The parsed manifest is re-signed over its signing payload with a fresh P-256 key.
        // Changing the url or the hash afterwards must break verification.
        var signed = manifest with { Signature = Convert.ToBase64String(key.SignData(manifest.SigningPayloadBytes(), HashAlgorithmName.SHA256)) };
        Assert.True(UpdateSignature.Verify(signed, publicKey));
        Assert.False(UpdateSignature.Verify(signed with { Url = "https://evil.example/x.exe" }, publicKey));
        Assert.False(UpdateSignature.Verify(signed with { Sha256 = new string('0', 64) }, publicKey));
    }
}
