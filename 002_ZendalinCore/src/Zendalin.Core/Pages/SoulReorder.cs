using Zendalin.Core.Profile;

namespace Zendalin.Core.Pages;

/// <summary>Pure result of moving one soul: the new order as ids and souls.</summary>
public sealed record SoulReorderResult(IReadOnlyList<string> Ids, IReadOnlyList<Soul> Items);

/// <summary>Pure move math over a single list of souls.</summary>
public static class SoulReorder
{
    public static bool CanMoveUp(IReadOnlyList<Soul> souls, int index) =>
        index > 0 && index < souls.Count;

    public static bool CanMoveDown(IReadOnlyList<Soul> souls, int index) =>
        index >= 0 && index < souls.Count - 1;

    /// <summary>Moves <c>souls[fromIndex]</c> to before position <paramref name="toOffset"/>
    /// (List.Move semantics). Null when out-of-range or a no-op.</summary>
    public static SoulReorderResult? Move(IReadOnlyList<Soul> souls, int fromIndex, int toOffset)
    {
        if (fromIndex < 0 || fromIndex >= souls.Count)
        {
            return null;
        }

        if (toOffset < 0 || toOffset > souls.Count)
        {
            return null;
        }

        // Offsets fromIndex and fromIndex + 1 both leave the soul where it already is, so they are
        // treated as no-ops.
        if (toOffset == fromIndex || toOffset == fromIndex + 1)
        {
            return null;
        }

        var working = new List<Soul>(souls);
        var moved = working[fromIndex];
        working.RemoveAt(fromIndex);
        // Removing the soul shifts later items down by one, so a forward target drops by one. For
        // example, moving index 1 to offset 4 in five souls lands it at index 3.
        working.Insert(toOffset > fromIndex ? toOffset - 1 : toOffset, moved);
        var ids = new List<string>();
        ids.AddRange(working.Select(s => s.Id));
        return new SoulReorderResult([.. ids], working);
    }

    public static SoulReorderResult? MoveUp(IReadOnlyList<Soul> souls, int index) =>
        CanMoveUp(souls, index) ? Move(souls, index, index - 1) : null;

    public static SoulReorderResult? MoveDown(IReadOnlyList<Soul> souls, int index) =>
        CanMoveDown(souls, index) ? Move(souls, index, index + 2) : null;
}
