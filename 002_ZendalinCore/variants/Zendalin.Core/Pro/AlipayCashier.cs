/*
 * Holds the UI-free rules for showing the Alipay cashier inside the shell: the fixed embed size,
 * the hint texts, the embed-or-browser choice with its timeout, and a centering style for the
 * page. CanEmbed depends only on whether the WebView2 runtime is available, and ShouldOpenBrowser
 * is true only when nothing was embedded. CenterInjectScript puts CenterInjectCss inside a
 * single-quoted JS string, which works because the CSS contains no quote or backslash.
 */
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pro;

/// <summary>
/// 支付宝收银台内嵌展示的纯逻辑部分：固定嵌入尺寸、注入样式、提示文案。
/// 支付原生嵌入，不另开浏览器窗口扫码；内嵌不可用时才兜底开浏览器。
/// </summary>
public static class AlipayCashier
{
    /// 内嵌收银台窗口尺寸 224×224。
    public const double EmbedWidth = 224;
    /// <summary>
    /// Equal to EmbedWidth, so the embed area is a 224 by 224 square in which the injected flex
    /// style centers the content.
    /// </summary>
    public const double EmbedHeight = 224;

    /// 内嵌展示之前的壳内文案；超时仍未出收银台才换成浏览器兜底提示（见 <see cref="FellBackToBrowserText"/>）。
    public static string ScanHint => L.T("用支付宝扫码完成支付");

    /// <summary>真的换成浏览器兜底版面时才用的那条，绝不预先显示。</summary>
    public static string FellBackToBrowserText => L.T("已在浏览器中打开收银台");

    /// <summary>是否用内嵌展示。仅看 WebView2 运行时是否可用。</summary>
    public static bool CanEmbed(bool runtimeAvailable) => runtimeAvailable;

    /// <summary>是否兜底开浏览器：收银台没有内嵌出来才开。</summary>
    public static bool ShouldOpenBrowser(bool embedded) => !embedded;

    /// <summary>多久没出收银台就换成浏览器兜底提示。</summary>
    public static readonly TimeSpan EmbedTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// 插进支付宝收银台的样式：白底 + flex 居中，让收银台内容在小窗口里居中可见。
    /// </summary>
    public const string CenterInjectCss =
        "html,body{margin:0;padding:0;width:100%;height:100%;display:flex;" +
        "align-items:center;justify-content:center;background:#fff;overflow:hidden;}";

    /// <summary><see cref="CenterInjectCss"/> 的单行 JS 包装：建一个 style 元素挂到文档根上。</summary>
    public static string CenterInjectScript =>
        "var s=document.createElement('style');" +
        $"s.textContent='{CenterInjectCss}';" +
        "document.documentElement.appendChild(s);";
}
