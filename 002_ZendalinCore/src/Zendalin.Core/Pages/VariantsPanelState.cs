/*
 * Holds the answer variants for the floating pick-one bar and turns them into display rows. Each
 * row keeps its position as Index, shows the label unchanged and a one-line preview, and the first
 * variant is marked as the default. The bar is shown only when there is at least one variant.
 */
using Zendalin.Core.Ask;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

/// <summary>
/// 浮动面板那条「选一条」选项栏的状态。
/// state 是纯模型，动效在各平台壳里做，这里只管数据。
/// </summary>
public sealed record VariantsPanelState(IReadOnlyList<AskVariant> Variants)
{
    /// <summary>预览最多字数。</summary>
    public const int PreviewMaxChars = 120;

    public static string Title => L.T("选一条");

    /// <summary>要展示选项栏吗：这条命令给过结果。</summary>
    public bool ShouldShow => Variants.Count > 0;

    /// <summary>展示的行。</summary>
    public IReadOnlyList<VariantRow> Rows
    {
        get
        {
            var rows = new List<VariantRow>();
            // The getter rebuilds the list on every read. Index 0 is always the default row.
            rows.AddRange(Variants.Select((variant, index) => new VariantRow(
                Index: index,
                Label: variant.Label,
                Preview: Preview(variant.Text),
                IsDefault: index == 0)));
            return rows;
        }
    }

    /// <summary>预览：折行合并成一行，超 <see cref="PreviewMaxChars"/> 字截到省略号。</summary>
    public static string Preview(string text)
    {
        // Null text counts as empty. Lines are trimmed and blank lines dropped before joining, so
        // "a\r\n\r\n  b" becomes "a b".
        string flattened = string.Join(" ",
            (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (flattened.Length <= PreviewMaxChars) return flattened;
        // The length check counts UTF-16 units, while the cut is left to
        // TextCount.FirstCharacters, and the ellipsis is added after the cut.
        return TextCount.FirstCharacters(flattened, PreviewMaxChars) + "…";
    }
}

/// <summary>面板上的一行。Label 原样。</summary>
public sealed record VariantRow(int Index, string Label, string Preview, bool IsDefault);
