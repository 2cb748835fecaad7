using System;
using System.Collections.Generic;
using System.Linq;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;

namespace Zendalin.Core.Insights;

/// The week insights are derived, never edited.
public static class ZendalinInsights
{
    /// The streak window in weeks: half a year.
    public const int WindowWeeks = 26;

    /// One equivalence must clear this count, so "看了 0.6 部电影" never ships.
    public const int MinCount = 2;

    /// Used when no equivalence clears MinCount.
    public const string FallbackTemplate = "从第一句开始，你已经说出 {0}。";

    /// Calendar streaks over the given days (duplicates tolerated, order irrelevant).
    /// Active, Current and Longest all count only the days inside the window.
    public static Streaks StreaksOf(IEnumerable<DateOnly> days, DateOnly today)
    {
        // The window is inclusive at both ends: 26 × 7 = 182 days, so it starts at today minus
        // 181.
        var windowStart = today.AddDays(-(WindowWeeks * 7 - 1));
        // Days outside the window are dropped and duplicates collapse, so Active (set.Count)
        // counts distinct in-window days.
        var set = days.Where(d => d >= windowStart && d <= today).ToHashSet();

        var longest = 0;
        var run = 0;
        // Runs are measured inside the window only. A streak begun before windowStart counts just
        // its in-window part.
        for (var d = windowStart; d <= today; d = d.AddDays(1))
        {
            run = set.Contains(d) ? run + 1 : 0;
            longest = Math.Max(longest, run);
        }

        // Today is allowed to be empty: a streak that dies at midnight is demoralising.
        var cursor = set.Contains(today) ? today : today.AddDays(-1);
        var current = 0;
        // The loop walks back a day at a time. The set holds only window days, so it stops at
        // windowStart at the latest.
        while (set.Contains(cursor)) { current++; cursor = cursor.AddDays(-1); }

        return new Streaks(set.Count, current, longest);
    }

    public static IReadOnlyList<Equivalent> TimeEquivalents => TimeTable;
    public static IReadOnlyList<Equivalent> WordEquivalents => WordTable;

    /// At most the two sentences that have earned it. Eligibility runs on the same
    /// values the template formats — whole minutes, whole characters — so the displayed
    /// count can never read below MinCount. When neither earns it, the fallback stands alone.
    public static IReadOnlyList<Sentence> Sentences(int savedSeconds, int chars)
    {
        var list = new List<Sentence>();
        // Negative seconds clamp to zero and minutes round down. 479 s gives 7 minutes, which
        // earns no song (7 / 4 = 1). 480 s gives 8 minutes and 2 songs.
        var minutes = Math.Max(0, savedSeconds) / 60;
        // The table runs largest unit first, so the first hit is the biggest. 100 minutes skips
        // movie (100 / 120 = 0) and takes episode (2).
        var time = TimeTable.FirstOrDefault(e => minutes / e.Unit >= MinCount);
        if (time is not null) { list.Add(new Sentence(SentenceKind.Time, time.Id, minutes / time.Unit, time.Template)); }

        var c = Math.Max(0, chars);
        // The same rule applies to characters: 5 000 skips novel (0) and gives 2 articles.
        var words = WordTable.FirstOrDefault(e => c / e.Unit >= MinCount);
        if (words is not null) { list.Add(new Sentence(SentenceKind.Words, words.Id, c / words.Unit, words.Template)); }

        // The fallback carries a null Count, so Text passes it only the measure.
        if (list.Count == 0)
            list.Add(new Sentence(SentenceKind.Fallback, "fallback", null, FallbackTemplate));

        return list;
    }

    /// Only the sentence's leading measure is rendered pre-formatted: its {0} is a
    /// formatted duration or a formatted count, which the template cannot produce
    /// itself. The equivalence count arrives as {1}.
    public static string Text(Sentence sentence, Stats stats)
    {
        // Words and Fallback both format the character total. Only Time formats the duration.
        var measure = sentence.Kind == SentenceKind.Time
            ? DurationText(stats.SavedSeconds)
            : CharsText(stats.Chars);
        return sentence.Count is { } count
            ? L.T(sentence.Template, measure, count)
            : L.T(sentence.Template, measure);
    }

    public static string DurationText(int seconds) => HomePageState.FormatDuration(seconds);
    public static string CharsText(int chars) => HomePageState.FormatChars(chars);

    /// A sentence is two display lines, broken after its first comma.
    public static string Poster(string sentence) =>
        sentence.IndexOf('，') is >= 0 and var k ? sentence[..(k + 1)] + "\n" + sentence[(k + 1)..]
        : sentence.IndexOf(", ", StringComparison.Ordinal) is >= 0 and var j ? sentence[..(j + 1)] + "\n" + sentence[(j + 2)..]
        : sentence;

    /// <summary>
    /// Splits text into runs of ASCII and non-ASCII characters, so a mixed sentence
    /// (Chinese next to Latin digits and unit words) can be measured and drawn with the
    /// face for each script. Digits are ASCII, so they run with their letters.
    /// </summary>
    public static IReadOnlyList<(string Text, bool Latin)> MixedRuns(string text)
    {
        var runs = new List<(string Text, bool Latin)>();
        foreach (var ch in text)
        {
            // The test runs per UTF-16 unit. Both halves of a surrogate pair are non-ASCII, so a
            // pair is never split across runs.
            var latin = char.IsAscii(ch);
            if (runs.Count > 0 && runs[^1].Latin == latin) { runs[^1] = (runs[^1].Text + ch, latin); continue; }
            runs.Add((ch.ToString(), latin));
        }
        return runs;
    }

    /// <summary>
    /// Splits a stat into digit runs and the rest: a comma or period between two digits
    /// is part of the number ("1,240 字" keeps "1,240" whole), any other comma or period
    /// is not.
    /// </summary>
    public static IReadOnlyList<(string Text, bool Digital)> StatRuns(string text)
    {
        var runs = new List<(string Text, bool Digital)>();
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // char.IsDigit accepts any Unicode decimal digit, not only ASCII. A separator at
            // either end of the text, or next to a non-digit, stays out of the number.
            var digital = char.IsDigit(ch)
                || (ch is ',' or '.' && i > 0 && char.IsDigit(text[i - 1]) && i + 1 < text.Length && char.IsDigit(text[i + 1]));
            if (runs.Count > 0 && runs[^1].Digital == digital) { runs[^1] = (runs[^1].Text + ch, digital); continue; }
            runs.Add((ch.ToString(), digital));
        }
        return runs;
    }

    public sealed record Stats(int Chars, int SavedSeconds, int DictateSeconds, int CharsPerMinute, Streaks Streaks);
    public sealed record Streaks(int Active, int Current, int Longest);
    /// <summary>
    /// Count is the measure divided by Unit in integer division, so it is always whole.
    /// </summary>
    public sealed record Equivalent(string Id, int Unit, string Template);
    public sealed record Sentence(SentenceKind Kind, string Id, int? Count, string Template);
    public enum SentenceKind { Time, Words, Fallback }

    /// The fixed candidate pools, ordered from the largest unit down, so the first that
    /// clears MinCount is the biggest honest one. Units round to something real
    /// (2 000 characters is a long article, 300 a work email).
    private static readonly IReadOnlyList<Equivalent> TimeTable =
    [
        new("movie", 120, "省下的 {0}，够看 {1} 部电影。"),      // two-hour films
        new("episode", 45, "省下的 {0}，够追 {1} 集剧。"),   // one TV episode
        new("run", 30, "省下的 {0}，够跑 {1} 次 5 公里。"),           // a 5 km run
        new("song", 4, "省下的 {0}，够听 {1} 首歌。"),          // one song
    ];
    private static readonly IReadOnlyList<Equivalent> WordTable =
    [
        new("novel", 50_000, "说出的 {0}，差不多是 {1} 本中篇小说。"),  // a novella
        new("article", 2_000, "说出的 {0}，差不多是 {1} 篇公众号文章。"),
        new("email", 300, "说出的 {0}，差不多是 {1} 封工作邮件。"),     // one work email
        new("post", 60, "说出的 {0}，差不多是 {1} 条朋友圈。"),
    ];
}
