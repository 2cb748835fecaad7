/*
 * Keeps one line of text as a list of grapheme elements across updates, so that UpdateText can
 * diff the new text against the old and animate only what changed. UpdateText finds a shared run
 * with FindBestCommonRun and aligns the differing tails with AlignIndices. It then restarts the
 * anchor spring from where the line is drawn now and turns removed characters into ghost runs.
 * BuildSegments, ComputeOffsetAt and GetActiveGhosts read the glyph list, anchor and spring fields
 * it leaves behind, and compute fades and offsets for a given time without changing state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zendalin.App;

/// <summary>
/// Lays out a single line of changing text inside a fixed-width viewport.
/// New characters fade in one after another. Text that leaves the line stays
/// for a short while as fading ghosts. The line glides to its new anchor on a
/// critically damped spring.
/// </summary>
internal sealed class ScrollingTextLayout
{
    /// <summary>
    /// The returned array is read two ways: entry i as the x start of element i within the list,
    /// and the last entry as the list's full width.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, double[]> _measure;
    private int _nextGhostId;
    /// <summary>
    /// Right edge of the shown text; the drawn left edge is this minus the shown width plus the
    /// spring position.
    /// </summary>
    private double _anchor;
    /// <summary>
    /// Together with _springSlope this is the spring from the last update: the displacement at
    /// _springStart, and the linear coefficient (start velocity plus 9 times the displacement) of
    /// the damped solution.
    /// </summary>
    private double _springOffset;
    private double _springSlope;
    /// <summary>
    /// Flag of the most recent update; when set, BuildSegments draws every glyph fully arrived and
    /// without nudge.
    /// </summary>
    private bool _instant;

    public double Viewport { get; set; }

    public IReadOnlyList<string> Shown { get; private set; } = Array.Empty<string>();

    public double SettledAt { get; private set; } = double.NegativeInfinity;

    private List<GhostSegment> _ghosts = new();
    private List<GlyphState> _glyphs = new();
    private List<string> _elements = new();
    private double _springStart = double.NegativeInfinity;

    public ScrollingTextLayout(double viewport, Func<IReadOnlyList<string>, double[]> measure)
    {
        Viewport = viewport;
        _measure = measure;
    }

    /// <summary>
    /// Splits by text element, so combining sequences and surrogate pairs stay whole and diffing
    /// compares whole graphemes.
    /// </summary>
    public static List<string> SplitTextElements(string text)
    {
        var elements = new List<string>();
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            elements.Add((string)enumerator.Current);
        }
        return elements;
    }

    /// <summary>
    /// An empty list returns 0 without calling the delegate.
    /// </summary>
    private double MeasureWidth(IReadOnlyList<string> elements)
    {
        if (elements.Count != 0)
        {
            double[] widths = _measure(elements);
            return widths[widths.Length - 1];
        }
        return 0d;
    }

    /// <summary>Position and velocity of the spring at the given time.</summary>
    private (double Position, double Velocity) SpringAt(double time)
    {
        // Evaluates x(t) = (offset + slope·t)·e^(-9t) and its derivative. For example, offset 10
        // with zero start velocity stores slope 90, giving position 19·e^(-0.9) ≈ 7.7 after 0.1 s.
        double elapsed = Math.Max(0d, time - _springStart);
        double stiffness = 9d;
        double decay = Math.Exp(-stiffness * elapsed);
        return ((_springOffset + _springSlope * elapsed) * decay,
            (_springSlope - stiffness * (_springOffset + _springSlope * elapsed)) * decay);
    }

    private static double NudgeAt(GlyphState glyph, double time)
    {
        if (glyph.Nudge == 0d)
        {
            return 0d;
        }
        // Uses the same damped shape with zero start velocity and cuts it off at 0.8 s, where
        // about 0.6% of the nudge would remain. Times before NudgeStart give the full nudge.
        double elapsed = time - glyph.NudgeStart;
        if (elapsed >= 0.8)
        {
            return 0d;
        }
        elapsed = Math.Max(0d, elapsed);
        return glyph.Nudge * (1d + 9d * elapsed) * Math.Exp(-9d * elapsed);
    }

    public double ComputeOffsetAt(double time)
    {
        return _anchor - MeasureWidth(Shown) + SpringAt(time).Position;
    }

    public bool IsSettled(double time)
    {
        return time >= SettledAt;
    }

    public List<TextSegment> BuildSegments(double now)
    {
        var segments = new List<TextSegment>();
        // Shown is the tail of the glyph list, so shown index i maps to glyph baseIndex + i.
        int baseIndex = _glyphs.Count - Shown.Count;
        if (Shown.Count == 0 || baseIndex < 0)
        {
            return segments;
        }

        int start = 0;
        (double Progress, double Nudge) current = Sample(0);
        // Runs one step past the end so the last run is always flushed. Neighbouring glyphs with
        // equal progress and nudge are merged into one segment.
        for (int i = 1; i <= Shown.Count; i++)
        {
            (double Progress, double Nudge)? next = i < Shown.Count ? Sample(i) : null;
            if (next is { } value && value == current)
            {
                continue;
            }

            // A glyph that has not yet arrived reports progress -1 and is styled as progress 0.
            var style = CurveMath.ComputeScaleWeights(current.Progress < 0d ? 0d : current.Progress * 0.6);
            segments.Add(new TextSegment(
                baseIndex + start,
                string.Concat(Shown.Skip(start).Take(i - start)),
                style.Item2,
                style.Item3,
                current.Nudge));
            start = i;
            if (next is { } following)
            {
                current = following;
            }
        }
        return segments;

        (double Progress, double Nudge) Sample(int index)
        {
            GlyphState glyph = _glyphs[baseIndex + index];
            // With the instant flag, every glyph is sampled at age 0.6 and without nudge.
            double age = _instant ? 0.6 : now - glyph.Arrival;
            return (age <= 0d ? -1d : CurveMath.ComputeScaleWeights(age).Item1, _instant ? 0d : NudgeAt(glyph, now));
        }
    }

    public List<GhostSegment> GetActiveGhosts(double now)
    {
        // The 0.3 s window matches the fade length in GhostSegment.GetFadeState.
        return _ghosts.Where(ghost => now - ghost.Start < 0.3).ToList();
    }

    public void Reset()
    {
        // With _elements empty, the next UpdateText keeps no prefix state and spawns no ghosts.
        Shown = Array.Empty<string>();
        _elements = new List<string>();
        _glyphs = new List<GlyphState>();
        _ghosts = new List<GhostSegment>();
        _anchor = _springOffset = _springSlope = 0d;
    }

    public void UpdateText(string text, double time, bool instant)
    {
        int created = 0;
        List<string> elements = SplitTextElements(text);
        // Unchanged text returns early, so the spring and glyph timings are not restarted.
        if (elements.SequenceEqual(_elements))
        {
            return;
        }

        _instant = instant;
        List<string> previous = _elements;
        List<GlyphState> glyphs = _glyphs;
        (int dropped, int added, int common) = FindBestCommonRun(previous, elements);
        if (dropped > 0)
        {
            previous = previous.Skip(dropped).ToList();
            glyphs = glyphs.Skip(Math.Min(dropped, glyphs.Count)).ToList();
        }
        if (added > 0)
        {
            previous = elements.Take(added).Concat(previous).ToList();
            // Prepended glyphs get arrival at negative infinity, so they count as arrived long ago
            // and do not fade in.
            glyphs = Enumerable.Repeat(new GlyphState(double.NegativeInfinity, 0d, double.NegativeInfinity), added).Concat(glyphs).ToList();
        }

        // The first kept elements are identical in both texts and keep their glyph state; only the
        // tails after them are animated.
        int kept = added + common;
        List<string> oldTail = previous.Skip(kept).ToList();
        List<string> newTail = elements.Skip(kept).ToList();
        // An empty tail gets a one-entry array, which reads as width 0.
        double[] oldWidths = oldTail.Count == 0 ? new double[1] : _measure(oldTail);
        double[] newWidths = newTail.Count == 0 ? new double[1] : _measure(newTail);
        double oldTailWidth = oldWidths[oldWidths.Length - 1];
        double newTailWidth = newWidths[newWidths.Length - 1];

        List<string> shown = elements.Skip(Math.Max(0, elements.Count - 60)).ToList();
        double shownWidth = MeasureWidth(shown);
        double limit = Viewport - 12d;
        // Text that fits within the viewport minus 12 is centred. For example, viewport 200 and
        // width 80 give anchor 140 and left edge 60. Wider text is right-aligned 6 units in from
        // the edge.
        double anchor = shownWidth <= limit ? (Viewport + shownWidth) / 2d : Viewport - 6d;
        (double Position, double Velocity) spring = SpringAt(time);
        double offset = 0d;
        double velocity = 0d;
        if (kept > 0 && _elements.Count > 0)
        {
            // Anchor minus tail width is the boundary between the kept prefix and the tail. Taking
            // the minimum lets that boundary move left but never right of where it was.
            anchor = Math.Min(anchor - newTailWidth, _anchor - oldTailWidth) + newTailWidth;
            if (!_instant)
            {
                // The spring starts at the distance between where the boundary is drawn now and
                // its new target, so the kept prefix does not jump.
                offset = _anchor - oldTailWidth + spring.Position - (anchor - newTailWidth);
                // Keeps the start velocity between -9·offset and 0, or at 0 for offsets of zero or
                // less. The stored slope is then non-negative and the spring never crosses its
                // target.
                velocity = Math.Min(0d, Math.Max(spring.Velocity, -9d * Math.Max(0d, offset)));
            }
        }

        List<GlyphState> oldGlyphs = glyphs.Skip(kept).ToList();
        List<int?> alignment = AlignIndices(oldTail, newTail);
        var tailGlyphs = new List<GlyphState>();
        var reused = new HashSet<int>();
        for (int i = 0; i < alignment.Count; i++)
        {
            // An old glyph is reused only for an aligned element, in a non-instant update that
            // kept a prefix.
            if (alignment[i] is int source && source < oldGlyphs.Count && kept != 0 && !_instant)
            {
                GlyphState glyph = oldGlyphs[source];
                // The old x minus the new x within the tail, plus any nudge still running. The
                // reused glyph therefore starts where it was drawn and settles to its new place.
                double shift = NudgeAt(glyph, time) + oldWidths[source] - newWidths[i];
                // Moves larger than 16 units get a fresh glyph that fades in instead of sliding.
                if (Math.Abs(shift) > 16d)
                {
                    tailGlyphs.Add(CreateGlyph());
                }
                else
                {
                    tailGlyphs.Add(glyph with { Nudge = shift, NudgeStart = time });
                    reused.Add(source);
                }
            }
            else
            {
                tailGlyphs.Add(CreateGlyph());
            }
        }

        _ghosts = _ghosts.Where(ghost => time - ghost.Start < 0.3).ToList();
        if (!_instant && _elements.Count > 0)
        {
            // Where the old tail starts on screen right now, spring included, so ghosts appear
            // exactly where the characters were drawn.
            double origin = _anchor - oldTailWidth + spring.Position;
            var builder = new StringBuilder();
            double startX = 0d;
            var style = CurveMath.ComputeScaleWeights(0.6);
            for (int i = 0; i < oldTail.Count && i < oldGlyphs.Count; i++)
            {
                if (reused.Contains(i))
                {
                    FlushRun();
                }
                else
                {
                    var glyphStyle = CurveMath.ComputeScaleWeights(time - oldGlyphs[i].Arrival);
                    // A ghost run breaks at reused glyphs and wherever the fade weight changes, so
                    // each run can carry one style.
                    if (builder.Length > 0 && glyphStyle.Item1 != style.Item1)
                    {
                        FlushRun();
                    }
                    if (builder.Length == 0)
                    {
                        startX = origin + oldWidths[i] + NudgeAt(oldGlyphs[i], time);
                        style = glyphStyle;
                    }
                    builder.Append(oldTail[i]);
                }
            }
            FlushRun();

            void FlushRun()
            {
                // Runs that are nearly invisible or that start past the right edge are discarded.
                if (builder.Length > 0 && style.Item3 > 0.05 && startX < Viewport)
                {
                    _ghosts.Add(new GhostSegment(_nextGhostId++, builder.ToString(), startX, time, style.Item2, style.Item3));
                }
                builder.Clear();
            }
        }

        _glyphs = glyphs.Take(kept).Concat(tailGlyphs).ToList();
        _elements = elements;
        Shown = shown;
        _anchor = anchor;
        _springOffset = offset;
        // Stores the linear coefficient that SpringAt needs to start at offset with the clamped
        // velocity.
        _springSlope = velocity + 9d * offset;
        _springStart = time;
        SettledAt = time + CurveMath.DefaultRatio;

        GlyphState CreateGlyph()
        {
            // Fresh glyphs arrive 0.05 s apart in creation order, capped at 0.15 s: delays of 0,
            // 0.05 and 0.1, then 0.15 for all the rest.
            int order = created++;
            return new GlyphState(time + Math.Min(order * 0.05, 0.15), 0d, double.NegativeInfinity);
        }
    }

    /// <summary>
    /// Finds how many leading elements were dropped from the old text or added
    /// to the new one, and how long the run they then share is.
    /// </summary>
    public static (int Dropped, int Added, int Common) FindBestCommonRun(IReadOnlyList<string> previous, IReadOnlyList<string> next)
    {
        // For example, "hello world" to "hello there" has a prefix of 6, and no shifted match
        // beats it, so the result is (0, 0, 6).
        int prefix = CountCommonPrefix(previous, 0, next, 0);
        if (prefix >= Math.Min(previous.Count, next.Count))
        {
            return (0, 0, prefix);
        }

        (int Dropped, int Added, int Common) best = (0, 0, prefix);
        // Tries dropping leading old elements. For example, "abcdefg" to "cdefgxy" matches 5 at
        // skip 2, which reaches the end, so the loop stops with (2, 0, 5).
        for (int skip = 1; skip < Math.Max(1, previous.Count); skip++)
        {
            int length = CountCommonPrefix(previous, skip, next, 0);
            if (length > best.Common)
            {
                best = (skip, 0, length);
            }
            if (length == Math.Min(previous.Count - skip, next.Count))
            {
                break;
            }
        }
        // At most 11 prepended new elements are considered.
        for (int skip = 1; skip < Math.Max(1, Math.Min(next.Count, 12)); skip++)
        {
            int length = CountCommonPrefix(previous, 0, next, skip);
            if (length > best.Common)
            {
                best = (0, skip, length);
            }
        }

        // A shifted match shorter than 4 is rejected in favour of the plain prefix, since best
        // changes only when a strictly longer run is found.
        if (best.Common >= 4 || best.Dropped <= 0 && best.Added <= 0)
        {
            return best;
        }
        return (0, 0, prefix);
    }

    /// <summary>For each new element, the index of the old element it matches in a longest common subsequence.</summary>
    public static List<int?> AlignIndices(IReadOnlyList<string> previous, IReadOnlyList<string> next)
    {
        List<int?> map = Enumerable.Repeat<int?>(null, next.Count).ToList();
        // Skips the quadratic table when the product of lengths exceeds 25600, for example beyond
        // 160 by 160. Every tail glyph is then fresh.
        if (previous.Count == 0 || next.Count == 0 || previous.Count * next.Count > 25600)
        {
            return map;
        }

        var table = new int[previous.Count + 1, next.Count + 1];
        // table[k, l] holds the longest common subsequence of the suffixes starting at k and l.
        for (int k = previous.Count - 1; k >= 0; k--)
        {
            for (int l = next.Count - 1; l >= 0; l--)
            {
                table[k, l] = previous[k] == next[l]
                    ? table[k + 1, l + 1] + 1
                    : Math.Max(table[k + 1, l], table[k, l + 1]);
            }
        }

        int i = 0;
        int j = 0;
        while (i < previous.Count && j < next.Count)
        {
            // Taking an equal pair is always optimal. On a tie the walk advances in the old list.
            if (previous[i] == next[j])
            {
                map[j] = i;
                i++;
                j++;
            }
            else if (table[i + 1, j] >= table[i, j + 1])
            {
                i++;
            }
            else
            {
                j++;
            }
        }
        return map;
    }

    internal static int CountCommonPrefix(IReadOnlyList<string> first, int firstStart, IReadOnlyList<string> second, int secondStart)
    {
        int length = 0;
        // Stops at the first mismatch or at the end of either list.
        while (firstStart + length < first.Count && secondStart + length < second.Count && first[firstStart + length] == second[secondStart + length])
        {
            length++;
        }
        return length;
    }

    /// <summary>
    /// Id is the glyph-list index of the run's first element, and Offset is its nudge.
    /// </summary>
    public sealed record TextSegment(int Id, string Text, double Blur, double Opacity, double Offset)
    {
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("Segment");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
    }

    public sealed record GhostSegment(int Id, string Text, double X, double Start, double Blur, double Opacity)
    {
        public (double Blur, double Opacity) GetFadeState(double now)
        {
            // Over 0.3 s the blur grows by 3 and the opacity falls linearly to 0. For example, at
            // 0.15 s the blur is +1.5 and the opacity is halved.
            double progress = Math.Min(1d, Math.Max(0d, (now - Start) / 0.3));
            return (Blur + 3d * progress, Opacity * (1d - progress));
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("Ghost");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
    }

    /// <summary>
    /// Arrival is when the fade-in starts; Nudge is a horizontal displacement that decays from
    /// NudgeStart.
    /// </summary>
    private readonly record struct GlyphState(double Arrival, double Nudge = 0d, double NudgeStart = double.NegativeInfinity)
    {
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("Glyph");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
    }
}
