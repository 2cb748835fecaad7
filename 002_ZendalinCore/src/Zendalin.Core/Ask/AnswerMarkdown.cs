using System.Text;
using System.Text.RegularExpressions;

namespace Zendalin.Core.Ask;

/// <summary>
/// Provider-neutral markdown subset for ask answers. Rendering targets
/// plain text, so the structure matters more than pixel styling: every construct is
/// parsed into layout blocks (list nesting, quotes, tables, fences, rules) and inline
/// spans (bold/italic/code/strike/links), while the raw source stays the clipboard and
/// transcript form.
/// </summary>
public static class AnswerMarkdown
{
    /// <summary>Deeper lists render at this depth; deeper nesting is clamped so streams stay bounded.</summary>
    public const int MaxListLevel = 3;

    public enum Kind
    {
        Paragraph,
        Heading,
        Bullet,
        Ordered,
        Task,
        Quote,
        Code,
        TableHeader,
        TableRow,
        Rule,
    }

    [Flags]
    public enum Style
    {
        None = 0,
        Bold = 1,
        Italic = 2,
        Code = 4,
        Strike = 8,
        Link = 16,
    }

    public sealed record Span(string Text, Style Style);

    public sealed record Block(Kind Kind, int Level, string Prefix, IReadOnlyList<Span> Spans)
    {
        /// <summary>Prefix (bullet/number) plus flattened text — the shape table/list consumers expect.</summary>
        public string Text => Prefix + string.Concat(Spans.Select(span => span.Text));
    }

    // Streaming tails that carry no content yet: rendering a pending opener like a bare
    // "#" or "-" flashes syntax fragments before the real token arrives.
    private static readonly Regex PendingOpener = new(@"^\s*(#{1,6}|[-*+]|\d{1,3}[.)]?|>+|`{1,3}|~{1,3}|\|)\s*$");

    public static string PlainText(string markdown, bool streaming = false)
    {
        return string.Join("\n", Parse(markdown, streaming).Select(b => b.Text));
    }

    /// <summary>
    /// Parses markdown into layout blocks. When <paramref name="streaming"/> is true
    /// (the message may still be streaming), a trailing partial opener that carries no
    /// content yet (a pending "#" / bullet marker / fence) is swallowed — keeping it
    /// would flash raw syntax fragments and reflow the answer on the next token.
    /// </summary>
    public static IReadOnlyList<Block> Parse(string markdown, bool streaming = false)
    {
        List<string> lines = markdown.Replace("\r\n", "\n").Split('\n').ToList();
        // Only the final line is inspected. A bare opener earlier in the text is still parsed
        // normally.
        if (streaming && lines.Count > 0 && PendingOpener.IsMatch(lines[^1]))
        {
            lines.RemoveAt(lines.Count - 1);
        }

        List<Block> blocks = [];
        // The last non-blank line, or -1 when not streaming. Inline markup is lenient only for
        // blocks that end at or after it.
        int lastStreamingLine = streaming
            ? lines.FindLastIndex(line => !string.IsNullOrWhiteSpace(line))
            : -1;
        // Paragraphs pass their last line, so a multi-line paragraph still growing at the tail is
        // parsed leniently.
        List<Span> Inline(string source, int start) => ParseInline(source, streaming && start >= lastStreamingLine);

        int i = 0;
        while (i < lines.Count)
        {
            string line = lines[i];
            string trimmed = line.Trim(' ', '\t');
            if (trimmed.Length == 0)
            {
                // Blank lines only separate blocks here, never re-emit raw whitespace,
                // so a streaming token boundary cannot change the rendered shape.
                i++;
                continue;
            }

            string fence = CodeFence(trimmed);
            if (fence is not null)
            {
                List<string> body = [];
                int j = i + 1;
                // The closing fence must start with the opener's token, so ``` is never closed by
                // ~~~. An unclosed fence takes every remaining line.
                while (j < lines.Count && !lines[j].Trim(' ', '\t').StartsWith(fence, StringComparison.Ordinal))
                {
                    body.Add(lines[j]);
                    j++;
                }

                blocks.Add(new Block(Kind.Code, 0, "", [new Span(string.Join("\n", body), Style.Code)]));
                // With no closing fence, j equals lines.Count and i moves past the end, which ends
                // the loop.
                i = j + 1; // consume the closing fence, or the rest of a streaming fence
                continue;
            }

            // Rules are checked before lists, so "* * *" and "- - -" become rules, not bullets.
            if (IsRule(trimmed))
            {
                blocks.Add(new Block(Kind.Rule, 0, "", []));
                i++;
                continue;
            }

            (int Level, string Text)? heading = HeadingOf(trimmed);
            if (heading is not null)
            {
                blocks.Add(new Block(Kind.Heading, heading.Value.Level, "", Inline(heading.Value.Text, i)));
                i++;
                continue;
            }

            // The '|' line at lastStreamingLine qualifies while streaming even though no separator
            // follows yet.
            if (trimmed.StartsWith('|') && (
                (i + 1 < lines.Count && IsTableSeparator(lines[i + 1])) ||
                (streaming && i == lastStreamingLine)))
            {
                // A table is claimed by its separator; while streaming, the very last
                // "|" line joins before its separator arrives so the body appends
                // cell-by-cell instead of flashing as pipe-laden paragraphs first.
                blocks.Add(new Block(Kind.TableHeader, 0, "", SplitTableCells(trimmed, i, Inline)));
                // Skips the separator row when present. Otherwise rows start right after the
                // header.
                int j = i + (i + 1 < lines.Count && IsTableSeparator(lines[i + 1]) ? 2 : 1);
                while (j < lines.Count)
                {
                    string row = lines[j].Trim(' ', '\t');
                    if (!row.StartsWith('|'))
                    {
                        break;
                    }

                    // Later separator-shaped rows are dropped instead of rendering as dash cells.
                    if (!IsTableSeparator(row))
                    {
                        blocks.Add(new Block(Kind.TableRow, 0, "", SplitTableCells(row, j, Inline)));
                    }

                    j++;
                }

                i = j;
                continue;
            }

            if (trimmed.StartsWith('>'))
            {
                // All leading '>' are stripped, so ">> x" renders as a single-level quote "x".
                string body = trimmed.TrimStart('>');
                if (body.StartsWith(' '))
                {
                    body = body[1..];
                }

                blocks.Add(new Block(Kind.Quote, 0, "", Inline(body, i)));
                i++;
                continue;
            }

            (Kind Kind, int Level, string Prefix, string Body)? listItem = ListItemOf(line);
            // ListItemOf receives the untrimmed line because its indentation sets the nesting
            // level.
            if (listItem is not null)
            {
                blocks.Add(new Block(listItem.Value.Kind, listItem.Value.Level, listItem.Value.Prefix,
                    Inline(listItem.Value.Body, i)));
                i++;
                continue;
            }

            // Paragraph: consecutive plain lines merge with their line breaks preserved.
            List<string> paragraph = [trimmed];
            int k = i + 1;
            while (k < lines.Count)
            {
                string next = lines[k].Trim(' ', '\t');
                if (next.Length == 0 || StartsBlock(lines[k], k + 1 < lines.Count ? lines[k + 1] : null))
                {
                    break;
                }

                paragraph.Add(next);
                k++;
            }

            blocks.Add(new Block(Kind.Paragraph, 0, "", Inline(string.Join("\n", paragraph), k - 1)));
            i = k;
        }

        return blocks;
    }

    /// <summary>Opening/closing fence token for a fenced code block, or null.</summary>
    private static string? CodeFence(string trimmed)
    {
        if (trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            return "```";
        }

        return trimmed.StartsWith("~~~", StringComparison.Ordinal) ? "~~~" : null;
    }

    private static bool IsRule(string trimmed)
    {
        // Spaces are ignored, so "- - -" qualifies. At least three identical '-', '*' or '_' are
        // required.
        string bare = trimmed.Replace(" ", "");
        if (bare.Length < 3)
        {
            return false;
        }

        char rule = bare[0];
        return "-*_".Contains(rule) && bare.All(c => c == rule);
    }

    /// <summary>
    /// Hashes must be followed by whitespace or the end, so "#tag" and "#######" are not headings.
    /// </summary>
    private static readonly Regex HeadingPattern = new(@"^(#{1,6})(\s+|$)");
    private static readonly Regex ClosingHashes = new(@"\s+#+\s*$");

    private static (int Level, string Text)? HeadingOf(string trimmed)
    {
        Match match = HeadingPattern.Match(trimmed);
        if (!match.Success)
        {
            return null;
        }

        string text = trimmed[match.Length..];
        Match closing = ClosingHashes.Match(text);
        if (closing.Success)
        {
            // Closing hashes need whitespace before them: "# C#" keeps "C#", while "# Title ##"
            // gives "Title".
            text = text[..closing.Index];
        }
        else if (text.All(c => c == '#'))
        {
            // Heading text made only of hashes (or nothing) counts as empty.
            text = "";
        }

        return (match.Groups[1].Length, text.Trim(' ', '\t'));
    }

    private static readonly Regex BulletPattern = new(@"^([ \t]*)([-*+])[ \t]+(.*)$");
    private static readonly Regex OrderedPattern = new(@"^([ \t]*)(\d{1,3})[.)][ \t]+(.*)$");
    private static readonly Regex TaskPattern = new(@"^\[([ xX])\][ \t]+");

    private static (Kind Kind, int Level, string Prefix, string Body)? ListItemOf(string line)
    {
        Match bullet = BulletPattern.Match(line);
        if (bullet.Success)
        {
            int level = IndentLevel(bullet.Groups[1].Value);
            string body = bullet.Groups[3].Value;
            Match task = TaskPattern.Match(body);
            if (task.Success)
            {
                // task.Length includes the whitespace after the box, so the body starts at its
                // first real character.
                return (Kind.Task, level, task.Groups[1].Value == " " ? "☐ " : "☑ ", body[task.Length..]);
            }

            return (Kind.Bullet, level, "• ", body);
        }

        Match ordered = OrderedPattern.Match(line);
        if (ordered.Success)
        {
            // The source number is kept as written, and ")" is normalized to ".".
            return (Kind.Ordered, IndentLevel(ordered.Groups[1].Value), ordered.Groups[2].Value + ". ",
                ordered.Groups[3].Value);
        }

        return null;
    }

    /// <summary>Indent depth for a list item; every two columns are one level and a tab counts as four columns.</summary>
    private static int IndentLevel(string indent)
    {
        // Example: "\t  " is 6 columns, giving level 3. 8 columns would give 4, which is clamped
        // to 3.
        int width = indent.Sum(c => c == '\t' ? 4 : 1);
        return Math.Min(width / 2, MaxListLevel);
    }

    /// <summary>
    /// True when the line opens a structural block, so a paragraph must end before it.
    /// A table row only interrupts when the next line proves a real table follows —
    /// otherwise one stray "a | b" line would swallow the rest of the answer.
    /// </summary>
    private static bool StartsBlock(string line, string? next)
    {
        string trimmed = line.Trim(' ', '\t');
        if (CodeFence(trimmed) is not null || IsRule(trimmed)
            || HeadingOf(trimmed) is not null || trimmed.StartsWith('>') || ListItemOf(line) is not null)
        {
            return true;
        }

        return trimmed.StartsWith('|') && next is not null && IsTableSeparator(next);
    }

    private static bool IsTableSeparator(string raw)
    {
        string line = raw.Trim(' ', '\t');
        // A separator needs a '-' and either a '|' or a leading '-' or ':', and otherwise holds
        // only "|-: ".
        if (!line.Contains('-') || (!line.Contains('|') && !line.StartsWith('-') && !line.StartsWith(':')))
        {
            return false;
        }

        return line.All(c => "|-: ".Contains(c));
    }

    private static List<Span> SplitTableCells(string raw, int lineIndex, Func<string, int, List<Span>> inline)
    {
        string row = raw;
        if (row.StartsWith('|'))
        {
            row = row[1..];
        }

        if (row.EndsWith('|'))
        {
            row = row[..^1];
        }

        List<Span> spans = [];
        string[] cells = row.Split('|');
        for (int i = 0; i < cells.Length; i++)
        {
            if (i > 0)
            {
                // Cells are flattened into one span list joined by " · ", since output is plain
                // text.
                spans.Add(new Span(" · ", Style.None));
            }

            spans.AddRange(inline(cells[i].Trim(' ', '\t'), lineIndex));
        }

        return spans;
    }

    /// <summary>
    /// Parses inline markdown into styled spans: emphasis, strong, strikethrough, code
    /// spans, and links. Unbalanced markers degrade to literal text, and while streaming
    /// (<paramref name="lenient"/>) an unmatched opener folds its tail into the current
    /// span — rendering and copy fidelity both track the source verbatim.
    /// </summary>
    public static List<Span> ParseInline(string s, bool lenient)
    {
        List<Span> spans = [];
        Emit(s, Style.None, lenient, spans);

        List<Span> merged = [];
        foreach (Span span in spans)
        {
            // Empty spans are dropped and adjacent same-style spans are merged, so split emphasis
            // and plain runs come out as one span.
            if (span.Text.Length == 0)
            {
                continue;
            }

            if (merged.Count > 0 && merged[^1].Style == span.Style)
            {
                merged[^1] = merged[^1] with { Text = merged[^1].Text + span.Text };
            }
            else
            {
                merged.Add(span);
            }
        }

        return merged;
    }

    private static void Emit(string s, Style baseStyle, bool lenient, List<Span> spans)
    {
        StringBuilder buffer = new();
        int n = s.Length;
        int i = 0;
        void Flush()
        {
            if (buffer.Length > 0)
            {
                spans.Add(new Span(buffer.ToString(), baseStyle));
                buffer.Clear();
            }
        }

        while (i < n)
        {
            char ch = s[i];
            // Only the listed punctuation is escapable. Any other backslash stays literal.
            if (ch == '\\' && i + 1 < n && "\\`*_{}[]()#+-.!|>~".Contains(s[i + 1]))
            {
                buffer.Append(s[i + 1]); // escaped punctuation is literal
                i += 2;
                continue;
            }

            if (ch == '`')
            {
                int ticks = 0;
                while (i + ticks < n && s[i + ticks] == '`')
                {
                    ticks++;
                }

                // A code span closes only on a backtick run of exactly the opening length, so ``
                // a`b `` keeps the inner backtick.
                int? closing = FindRun(s, i + ticks, '`', ticks);
                if (closing is { } close)
                {
                    Flush();
                    string code = s[(i + ticks)..close];
                    // One space is trimmed from each side only when both are present and the
                    // content is longer than two characters.
                    if (code.StartsWith(' ') && code.EndsWith(' ') && code.Length > 2)
                    {
                        code = code[1..^1];
                    }

                    spans.Add(new Span(code, baseStyle | Style.Code));
                    i = close + ticks;
                }
                else if (lenient)
                {
                    Flush();
                    spans.Add(new Span(s[(i + ticks)..], baseStyle | Style.Code));
                    return;
                }
                else
                {
                    buffer.Append('`', ticks);
                    i += ticks;
                }

                continue;
            }

            if (ch == '[')
            {
                (string Text, int End)? link = LinkAt(s, i);
                if (link is not null)
                {
                    Flush();
                    // Only the link text is emitted, with Link style. The target in parentheses is
                    // consumed and not rendered.
                    Emit(link.Value.Text, baseStyle | Style.Link, false, spans);
                    i = link.Value.End;
                    continue;
                }

                // Lenient link handling applies only to the last '[' in the string, so an earlier
                // unmatched bracket stays literal.
                if (lenient && s.IndexOf('[', i + 1) < 0)
                {
                    string tail = s[(i + 1)..];
                    int close = tail.IndexOf(']');
                    if (close < 0 || close + 1 == tail.Length || tail[close + 1] == '(')
                    {
                        Flush();
                        Emit(close >= 0 ? tail[..close] : tail, baseStyle | Style.Link, true, spans);
                        return;
                    }
                }
            }

            if (ch is '*' or '_' || (ch == '~' && i + 1 < n && s[i + 1] == '~'))
            {
                int run = 0;
                while (i + run < n && s[i + run] == ch)
                {
                    run++;
                }

                // Runs longer than three are treated as three. "~" needs exactly two, and "~~~" is
                // taken as two plus a literal.
                run = ch == '~' ? 2 : Math.Min(run, 3);
                char? before = i > 0 ? s[i - 1] : null;
                char? after = i + run < n ? s[i + run] : null;
                // An underscore after a letter or digit cannot open, so snake_case stays literal.
                // A marker followed by space or the end cannot open either.
                bool canOpen = !IsSpace(after) && !(ch == '_' && IsWord(before));
                if (canOpen)
                {
                    Style style = ch == '~' ? Style.Strike : run == 3 ? Style.Bold | Style.Italic
                        : run == 2 ? Style.Bold : Style.Italic;
                    int? closing = FindClosing(s, i + run, ch, run);
                    if (closing is { } close)
                    {
                        Flush();
                        Emit(s[(i + run)..close], baseStyle | style, false, spans);
                        i = close + run;
                        continue;
                    }

                    if (lenient)
                    {
                        Flush();
                        Emit(s[(i + run)..], baseStyle | style, true, spans);
                        return;
                    }
                }

                // A marker that cannot open, or that finds no closer when not lenient, is kept as
                // literal text.
                buffer.Append(ch, run);
                i += run;
                continue;
            }

            buffer.Append(ch);
            i++;
        }

        Flush();
    }

    private static int? FindRun(string s, int from, char marker, int need)
    {
        int i = from;
        while (i < s.Length)
        {
            if (s[i] != marker)
            {
                i++;
                continue;
            }

            int run = 0;
            while (i + run < s.Length && s[i + run] == marker)
            {
                run++;
            }

            if (run == need)
            {
                return i;
            }

            i += run;
        }

        return null;
    }

    /// <summary>Finds the closing marker run for an opening emphasis marker.</summary>
    private static int? FindClosing(string s, int from, char marker, int need)
    {
        int i = from;
        while (i < s.Length)
        {
            char ch = s[i];
            if (ch == '\\')
            {
                // Skips the escaped character so "\*" never closes emphasis.
                i += 2;
                continue;
            }

            if (ch == '`')
            {
                // Code spans are skipped whole, so markers inside backticks cannot close emphasis.
                int? skip = FindRun(s, i + 1, '`', 1);
                if (skip is { } past)
                {
                    i = past + 1;
                    continue;
                }
            }

            if (ch != marker)
            {
                i++;
                continue;
            }

            int run = 0;
            while (i + run < s.Length && s[i + run] == marker)
            {
                run++;
            }

            char? before = i > from ? s[i - 1] : null;
            char? after = i + run < s.Length ? s[i + run] : null;
            // The i > from check stops an immediate closer, so "****" makes no empty bold.
            bool canClose = i > from && !IsSpace(before) && !(marker == '_' && IsWord(after));
            if (canClose)
            {
                if (run == need)
                {
                    return i;
                }

                // A longer run closes a bold opener on its last markers; the extra
                // leading markers stay inside the emphasized text.
                if (run > need && need >= 2)
                {
                    // Example: "**a***" closes on the last two stars, and the bold text is "a*".
                    return i + (run - need);
                }
            }

            i += run;
        }

        return null;
    }

    private static (string Text, int End)? LinkAt(string s, int start)
    {
        // Depth tracks nested brackets, so "[a [b] c](u)" has the text "a [b] c".
        int depth = 0;
        int i = start;
        int close = -1;
        while (i < s.Length)
        {
            if (s[i] == '\\')
            {
                i += 2;
                continue;
            }

            if (s[i] == '[')
            {
                depth++;
            }

            if (s[i] == ']')
            {
                depth--;
                if (depth == 0)
                {
                    close = i;
                    break;
                }
            }

            i++;
        }

        if (close < 0 || close + 1 >= s.Length || s[close + 1] != '(')
        {
            return null;
        }

        // The target ends at the first ')' after the '('.
        int paren = s.IndexOf(')', close + 2);
        if (paren < 0)
        {
            return null;
        }

        return (s[(start + 1)..close], paren + 1);
    }

    private static bool IsSpace(char? ch)
    {
        // Null, meaning the string edge, counts as whitespace, so a marker at the very end cannot
        // open.
        return ch is null || char.IsWhiteSpace(ch.Value);
    }

    private static bool IsWord(char? ch)
    {
        return ch is not null && char.IsLetterOrDigit(ch.Value);
    }
}
