using System.Collections.Generic;
using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>
/// One row of the same-user Skills list (see `SkillsP.SkillsByOwner` / `SkillsP.BuiltIns`):
/// a reusable instructions document. `OwnerUid == null` marks a read-only built-in; a user's
/// own row carries their UID.
/// </summary>
public sealed record Skill(
    int Id, string? OwnerUid, string Name, string Description, string Body, bool Enabled,
    int SortOrder, long CreatedAt)
{
    /// <summary>Built-ins are read-only in the UI (just like shipped phrases / personas).</summary>
    public bool IsBuiltIn => OwnerUid == null;

    /// <summary>One `SkillView` JSON object → [Skill], skipping it when malformed.</summary>
    public static Skill? ParseOne(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // The Number check must come before TryGetInt32, which throws on other kinds. A fractional
        // or out-of-range id drops the row.
        if (!e.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.Number
            || !id.TryGetInt32(out var i))
        {
            return null;
        }
        // Missing text fields become "" and a missing createdAt becomes 0. A missing ownerUid
        // stays null, so that row reads as a built-in.
        return new Skill(
            i,
            JsonHelp.OptionalStr(e, "ownerUid"),
            JsonHelp.OptionalStr(e, "name") ?? "",
            JsonHelp.OptionalStr(e, "description") ?? "",
            JsonHelp.OptionalStr(e, "body") ?? "",
            JsonHelp.Bool(e, "enabled"),
            JsonHelp.Int(e, "sortOrder"),
            JsonHelp.OptionalLong(e, "createdAt") ?? 0L);
    }

    /// <summary>Parse a `SerializeJson:` reply of the same-user (built-ins first) skill list.</summary>
    public static IReadOnlyList<Skill> ParseList(string json)
    {
        List<Skill> list = new();
        // Rows keep the reply's order, so built-ins stay first. A malformed row is skipped instead
        // of failing the whole list.
        foreach (var e in JsonHelp.EnumerateArrayProperty(json, "skills"))
        {
            if (ParseOne(e) is { } skill)
            {
                list.Add(skill);
            }
        }
        return list;
    }
}
