namespace Zendalin.Core.Announcements;

/// <summary>One run of a body line: plain or bold text.</summary>
public sealed record AnnouncementRun(string Text, bool Bold);

/// <summary>One line of a page body; a list item is drawn behind a bullet. A blank line has no runs.</summary>
public sealed record AnnouncementLine(bool IsListItem, IReadOnlyList<AnnouncementRun> Runs);

/// <summary>
/// A page body's light markup: one line per line break, a leading <c>- </c>, <c>* </c> or <c>• </c> makes a
/// list item, and <c>**…**</c> marks bold text.
/// </summary>
public static class AnnouncementBody
{
    private static readonly string[] ListMarks = ["- ", "* ", "• "];

    /// <summary>The body as lines of runs, without blank lines at either end.</summary>
    public static IReadOnlyList<AnnouncementLine> Lines(string? body)
    {
        var lines = new List<AnnouncementLine>();
        foreach (var raw in (body ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var text = raw.Trim();
            var mark = ListMarks.FirstOrDefault(m => text.StartsWith(m, StringComparison.Ordinal));
            if (mark is not null) text = text[mark.Length..].TrimStart();
            lines.Add(new AnnouncementLine(mark is not null, Runs(text)));
        }
        while (lines.Count > 0 && lines[^1].Runs.Count == 0) lines.RemoveAt(lines.Count - 1);
        while (lines.Count > 0 && lines[0].Runs.Count == 0) lines.RemoveAt(0);
        return lines;
    }

    /// <summary>The body without its markup: list items behind a bullet, one line per line.</summary>
    public static string PlainText(string? body) =>
        string.Join("\n", Lines(body).Select(line =>
            (line.IsListItem ? "• " : "") + string.Concat(line.Runs.Select(run => run.Text))));

    /// <summary>Splits a line at <c>**</c>; an unmatched last <c>**</c> stays as text.</summary>
    private static IReadOnlyList<AnnouncementRun> Runs(string text)
    {
        var parts = text.Split("**").ToList();
        if (parts.Count % 2 == 0)
        {
            parts[^2] += "**" + parts[^1];
            parts.RemoveAt(parts.Count - 1);
        }
        var runs = new List<AnnouncementRun>();
        for (var i = 0; i < parts.Count; i++)
        {
            if (parts[i].Length > 0) runs.Add(new AnnouncementRun(parts[i], Bold: i % 2 == 1));
        }
        return runs;
    }
}
