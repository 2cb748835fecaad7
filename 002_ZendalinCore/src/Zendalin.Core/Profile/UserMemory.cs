using System.Collections.Generic;
using System.Text.Json;

namespace Zendalin.Core.Profile;

/// <summary>
/// One self-authored memory note — a short atomic statement the user wants kept (see
/// `MemoryStore.memory_*`). Used by the client's Personal Memory viewer/editor and refreshed
/// into its cache on the memory-change broadcast.
/// </summary>
public sealed record UserMemory(int Id, string Content, long CreatedAt)
{
    /// <summary>One `MemoryView` JSON object → [UserMemory], skipping it when malformed.</summary>
    public static UserMemory? ParseOne(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // The Number check must come before TryGetInt32, which throws on other kinds. A note whose
        // id is fractional or outside Int32 is skipped.
        if (!e.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.Number
            || !id.TryGetInt32(out var i))
        {
            return null;
        }
        // Missing content becomes "" and a missing createdAt becomes 0, so only the id decides
        // whether a row survives.
        return new UserMemory(i, JsonHelp.OptionalStr(e, "content") ?? "", JsonHelp.OptionalLong(e, "createdAt") ?? 0L);
    }

    /// <summary>Parse a `SerializeJson:` reply of the same-user memory list.</summary>
    public static IReadOnlyList<UserMemory> ParseList(string json)
    {
        List<UserMemory> list = new();
        // Notes keep the reply's order, and a malformed note is dropped without failing the list.
        foreach (var e in JsonHelp.EnumerateArrayProperty(json, "memories"))
        {
            if (ParseOne(e) is { } m)
            {
                list.Add(m);
            }
        }
        return list;
    }
}
