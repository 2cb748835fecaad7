using System;
using System.Linq;

namespace Zendalin.Core.Cards;

/// <summary>
/// The next step <see cref="CardFontPlan.Next"/> decided: keep what is cached, clear it, or
/// download <see cref="Font"/>.
/// </summary>
public sealed record CardFontAction
{
    /// <summary>
    /// Keep and Clear carry no font, so one shared instance each serves every call; as records they
    /// still compare by value.
    /// </summary>
    private static readonly CardFontAction KeepValue = new(CardFontActionKind.Keep);
    private static readonly CardFontAction ClearValue = new(CardFontActionKind.Clear);
    public CardFontActionKind Kind { get; init; }
    public RemoteCardFont Font { get; init; }

    public CardFontAction(CardFontActionKind Kind, RemoteCardFont Font = null)
    {
        this.Kind = Kind;
        this.Font = Font;
    }

    public static CardFontAction Keep => KeepValue;

    public static CardFontAction Clear => ClearValue;

    public static CardFontAction Download(RemoteCardFont font) => new(CardFontActionKind.Download, font);

}

/// <summary>
/// The decide-only core of card-font management: given what the server says, what is cached, and where we last failed,
/// return the next action. No persistence and no networking; callers perform side effects.
/// Sha comparisons ignore case.
/// </summary>
public static class CardFontPlan
{
    /// <summary>
    /// The retry throttle for a sha whose download failed. 24 hours.
    /// </summary>
    public const double RetryAfterSeconds = 86400;

    /// <summary>
    /// Minimum gap between asks: the question fires at most once per 5 minutes, so it is asked at most
    /// 12 times an hour. Sits below <see cref="RetryAfterSeconds"/>.
    /// </summary>
    public const double AskIntervalSeconds = 300;

    /// <summary>
    /// The checks run in a fixed order: no remote font, then a cache hit, then the failure
    /// throttle, and otherwise a download. A cache hit wins even when a failure is recorded for the
    /// same sha.
    /// </summary>
    public static CardFontAction Next(RemoteCardFont remote, string cachedSha,
                                     CardFontFailure failed, double now)
    {
        // The server has no font configured. An empty cache stays as it is, and anything cached is
        // cleared.
        if (remote == null)
            return cachedSha == null ? CardFontAction.Keep : CardFontAction.Clear;
        if (cachedSha != null && string.Equals(cachedSha, remote.Sha256, StringComparison.OrdinalIgnoreCase)) return CardFontAction.Keep;
        // Back off only for the sha that actually failed, and only within the retry window.
        if (failed != null && string.Equals(failed.Sha256, remote.Sha256, StringComparison.OrdinalIgnoreCase)
            && now >= failed.At && now - failed.At < RetryAfterSeconds)
            return CardFontAction.Keep;
        // The sha is new, or its failure is outside the retry window.
        return CardFontAction.Download(remote);
    }

    /// <summary>
    /// Whether to ask the question right now. `null` means it never settled, so the caller asks immediately.
    /// A clock that went backwards also asks immediately.
    /// </summary>
    public static bool ShouldAsk(double now, double? settledAt)
    {
        if (settledAt is not { } settled) return true;
        // Example: settled = 1000. At now = 1299 this returns false, and at now = 1300 it returns
        // true.
        if (now < settled) return true;
        return now - settled >= AskIntervalSeconds;
    }

    /// <summary>
    /// The file extension for a downloaded font from its magic -- OpenType/TrueType ONLY
    /// (`00 01 00 00`, `OTTO`, `true`). Anything else is null.
    /// </summary>
    public static string FileExtension(ReadOnlySpan<byte> header)
    {
        // Fewer than four bytes cannot hold a magic, so an empty span gives null.
        if (header.Length < 4) return null;
        var magic = header[..4];
        if (magic.SequenceEqual("OTTO"u8)) return "otf";
        if (magic.SequenceEqual(TrueTypeHeader) || magic.SequenceEqual("true"u8)) return "ttf";
        return null;
    }

    /// <summary>The `00 01 00 00` prefix the TrueType header check compares against.</summary>
    private static ReadOnlySpan<byte> TrueTypeHeader => [0x00, 0x01, 0x00, 0x00];

    /// <summary>
    /// An answered fetch is accepted only when every received byte matches the manifest --
    /// short, oversized, or different bytes are rejected (never truncated).
    /// </summary>
    public static bool Accepts(long bytes, string sha256, RemoteCardFont font)
    {
        // The size must match exactly and the sha compare ignores case. An empty received sha is
        // rejected outright.
        return bytes == font.Bytes
            && sha256.Length > 0
            && string.Equals(sha256, font.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only lowercase hex passes, so an uppercase sha fails here. Null fails too.
    /// </summary>
    public static bool IsSha256(string value)
    {
        return value != null && value.Length == 64 && value.All(static b =>
            b is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>`{readShaLowercased}.{extension}` -- the only shape the cache accepts.</summary>
    public static string FileName(string sha256, string fileExtension)
    {
        // The sha is lowercased so that VerifiedSha, which only takes lowercase stems, accepts the
        // names written here.
        return sha256.ToLowerInvariant() + "." + fileExtension;
    }

    /// <summary>
    /// The content identity in a cache file NAME, or null when the name is not in the
    /// `{sha256}.{ttf|otf}` shape. A name is ours only when all of this holds:
    /// <list type="bullet">
    /// <item><description>exactly one `.` -- no nested or dot-sidecar layouts;</description></item>
    /// <item><description>the extension is exactly `ttf` or `otf` (case-sensitive -- we only ever
    /// write lowercase, so anything else is foreign);</description></item>
    /// <item><description>the stem is exactly 64 lowercase hex.</description></item>
    /// </list>
    /// Name validity only -- never trust the name as byte safety.
    /// </summary>
    public static string VerifiedSha(string fileName)
    {
        // Splitting on '.' turns "a.b.ttf" into three parts, and ".ttf" leaves an empty stem that
        // fails IsSha256.
        var parts = fileName.Split('.');
        if (parts.Length != 2 || parts[1] is not ("ttf" or "otf")) return null;
        if (!IsSha256(parts[0])) return null;
        return parts[0];
    }
}
