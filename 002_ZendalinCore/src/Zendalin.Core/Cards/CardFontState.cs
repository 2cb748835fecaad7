using System;
using System.IO;
using System.Text.Json.Nodes;

namespace Zendalin.Core.Cards;

/// <summary>
/// The last failed download: which sha, when, and under which install.
/// </summary>
public sealed record CardFontFailure
{
    public string Sha256 { get; init; }
    public double At { get; init; }
    /// <summary>The install the failure was recorded under, or null when unknown.</summary>
    public string InstallStamp { get; init; }

    public CardFontFailure(string Sha256, double At, string InstallStamp = null)
    {
        this.Sha256 = Sha256;
        this.At = At;
        this.InstallStamp = InstallStamp;
    }

}

/// <summary>
/// What the next step of <see cref="CardFontPlan.Next"/> does.
/// </summary>
public enum CardFontActionKind
{
    Keep,
    Download,
    Clear
}

/// <summary>The cached font currently selected.</summary>
public sealed record CardFontCurrent
{
    public string Sha256 { get; init; }
    public string FileName { get; init; }
    /// <summary>The family read from the font file. Required on read -- a state line without it
    /// loads no current selection.</summary>
    public string FamilyName { get; init; }

    public CardFontCurrent(string Sha256, string FileName, string FamilyName)
    {
        this.Sha256 = Sha256;
        this.FileName = FileName;
        this.FamilyName = FamilyName;
    }

}

/// <summary>
/// The card-font cache's durable memory: the last verified selection, the last failure, and
/// when the question last settled. Plain JSON, no transactions.
///
/// Absence or corruption is safe: missing or unreadable state loads as fresh state, so it can only
/// cost one extra fetch and download.
/// </summary>
public sealed record CardFontState
{
    /// <summary>
    /// The state file's name inside the given directory.
    /// </summary>
    public const string FileName = "state.json";

    public CardFontCurrent Current { get; init; }
    public CardFontFailure Failure { get; init; }
    public double? SettledAt { get; init; }

    public CardFontState(CardFontCurrent Current = null, CardFontFailure Failure = null, double? SettledAt = null)
    {
        this.Current = Current;
        this.Failure = Failure;
        this.SettledAt = SettledAt;
    }

    public static string PathIn(string directory) => Path.Combine(directory, FileName);

    /// <summary>
    /// The state file under `directory`, or fresh state when there is none or it will not read.
    /// IO and access failures and corrupt content load as fresh state.
    /// </summary>
    public static (CardFontState State, bool Loaded) Load(string directory)
    {
        try
        {
            var file = PathIn(directory);
            // A missing file is not an error, but Loaded reports false so callers can tell that no
            // state was read.
            if (!File.Exists(file)) return (new CardFontState(), false);
            var parsed = FromJson(File.ReadAllText(file));
            // Content that is not JSON, or not an object, loads as fresh state.
            return parsed is { } state ? (state, true) : (new CardFontState(), false);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return (new CardFontState(), false);
        }
    }

    /// <summary>
    /// Persist under `directory`. False on an IO or access failure.
    /// Writes a uniquely named temporary file and moves it over the state file.
    /// </summary>
    public bool Save(string directory)
    {
        var file = PathIn(directory);
        // A unique temporary name keeps concurrent saves from writing into the same temporary
        // file.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(directory);
            // The state file is only replaced once the full content is written, so a failed write
            // leaves the previous state file in place.
            File.WriteAllText(temporary, ToJson());
            File.Move(temporary, file, overwrite: true);
            return true;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // After a successful move the temporary file no longer exists. After a failure it is
            // removed on a best-effort basis.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
                // the leftover is uniquely named and never read as state
            }
        }
    }

    /// <summary>Serialise to the state file's JSON shape.</summary>
    public string ToJson()
    {
        var root = new JsonObject();
        // Absent members are left out instead of written as null, and FromJson reads a missing key
        // as null.
        if (Current is { } current)
            root["current"] = new JsonObject
            {
                ["sha256"] = current.Sha256,
                ["fileName"] = current.FileName,
                ["familyName"] = current.FamilyName
            };
        if (Failure is { } failure)
        {
            var f = new JsonObject { ["sha256"] = failure.Sha256, ["at"] = failure.At };
            // installStamp is written only when it is known. On read it is optional.
            if (failure.InstallStamp is { } stamp) f["installStamp"] = stamp;
            root["failure"] = f;
        }
        if (SettledAt is { } settled) root["settledAt"] = settled;
        return root.ToJsonString();
    }

    /// <summary>
    /// Parse state JSON, or null when the content is not JSON or not an object.
    /// Lenient by design: a partial or foreign shape is taken apart rather than rejected -- a valid
    /// failure survives a malformed current and vice versa, and a wrong-typed selection cannot erase
    /// the throttle.
    /// </summary>
    public static CardFontState FromJson(string json)
    {
        JsonNode root;
        try { root = JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException) { return null; }
        if (root is not JsonObject body) return null;
        CardFontCurrent current = null;
        // Current needs all three strings. A missing or non-string field drops only current and
        // leaves the failure and settledAt untouched.
        if (body["current"] is JsonObject c
            && Str(c, "sha256") is { } sha
            && Str(c, "fileName") is { } name
            && Str(c, "familyName") is { } family)
            current = new CardFontCurrent(sha, name, family);
        CardFontFailure failure = null;
        // A failure needs a string sha and a numeric at, so without them the retry throttle is
        // lost.
        if (body["failure"] is JsonObject f
            && Str(f, "sha256") is { } fsha
            && Num(f, "at") is { } at)
            failure = new CardFontFailure(fsha, at, Str(f, "installStamp"));
        // A missing or non-numeric settledAt loads as null, and ShouldAsk then asks immediately.
        return new CardFontState(current, failure, Num(body, "settledAt"));
    }

    /// <summary>
    /// Absent keys and non-string values both read as null.
    /// </summary>
    private static string Str(JsonObject obj, string key) =>
        obj[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static double? Num(JsonObject obj, string key) =>
        obj[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
}
