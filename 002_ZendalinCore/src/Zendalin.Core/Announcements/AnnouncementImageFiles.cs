using System;
using System.Linq;
using System.Security.Cryptography;

namespace Zendalin.Core.Announcements
{
    /// <summary>The announcement image media store's naming rules, as pure
    /// testable string rules shared by the Windows shell. Images are cached and
    /// fetched by their SHA-256 key (announcements_fetch.md, "Image management").</summary>
    public static class AnnouncementImageFiles
    {
        /// <summary>The media store's downloadable extensions
        /// (announcements_fetch.md, "Image management": png, jpg, jpeg, webp).</summary>
        private static readonly string[] MediaExtensions = { ".png", ".jpg", ".jpeg", ".webp" };

        /// <summary>Whether sha is a well-formed media-store key: exactly 64
        /// lowercase hex characters; false for null. FileName returns null
        /// exactly for ids failing this rule.</summary>
        public static bool IsValidSha256(string sha) =>
            sha is { Length: 64 } && sha.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        /// <summary>The cache and media-store filename for an image:
        /// sha256 + the URL path's extension when it is one of ".png", ".jpg",
        /// ".jpeg", ".webp" (lowercased), else ".img". Null when the sha is not
        /// 64 lowercase hex (the media store's own validity rule).</summary>
        public static string? FileName(AnnouncementImage image)
        {
            // The key is checked before any naming, and it is the whole name stem. Only 64
            // lowercase hex characters can ever reach the filename.
            if (!IsValidSha256(image.Sha256))
            {
                return null;
            }
            // This default is kept when the URL does not parse or its extension is not in
            // MediaExtensions.
            var extension = ".img";
            if (Uri.TryCreate(image.Url, UriKind.RelativeOrAbsolute, out var url))
            {
                // AbsolutePath is only valid on absolute URIs and excludes query and fragment. A
                // relative URL has its query and fragment cut by hand, so "img/a.PNG?v=2" becomes
                // "img/a.PNG".
                var path = url.IsAbsoluteUri ? url.AbsolutePath : image.Url.Split('?', '#')[0];
                // Lowercasing lets ".JPG" match. A path without an extension gives "", which falls
                // through to ".img".
                var candidate = System.IO.Path.GetExtension(path).ToLowerInvariant();
                if (MediaExtensions.Contains(candidate))
                {
                    extension = candidate;
                }
            }
            // For example, a valid key with a ".webp" URL gives "<sha>.webp".
            return image.Sha256 + extension;
        }

        /// <summary>The lowercase hex SHA-256 of the bytes: the media store's
        /// integrity check on both write and read.</summary>
        public static string Sha256Hex(ReadOnlySpan<byte> bytes) =>
            Convert.ToHexStringLower(SHA256.HashData(bytes));

        /// <summary>Whether the bytes hash to sha: a valid key whose content has
        /// that digest. Lowercase hex only, so comparing against the computed
        /// lowercase digest is exact; a mismatch is a miss.
        /// False also for an invalid sha.</summary>
        public static bool Matches(ReadOnlySpan<byte> bytes, string sha) =>
            IsValidSha256(sha) && Sha256Hex(bytes) == sha;
    }
}
