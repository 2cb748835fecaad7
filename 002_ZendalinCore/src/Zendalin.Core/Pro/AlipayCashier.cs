using System;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pro;

/// <summary>支付宝收银台 —— 对位 macOS <c>AlipayCashier.swift</c>。
/// 本类覆盖内嵌收银台的纯逻辑部分（尺寸、居中注入、文案、回退判断）。</summary>
public static class AlipayCashier
{
    /// <summary>内嵌收银台宿主控件的固定尺寸（pt）——照搬 macOS 的 224×224。</summary>
    public const double EmbedWidth = 224d;
    /// <summary>
    /// Width and height are equal, so the embedded cashier host is always square.
    /// </summary>
    public const double EmbedHeight = 224d;

    /// <summary>水平+垂直居中的页面内 CSS（照搬 macOS 的居中修复）。</summary>
    public const string CenterInjectCss =
        "html,body{margin:0;padding:0;width:100%;height:100%;display:flex;align-items:center;justify-content:center;background:#fff;overflow:hidden;}";

    /// <summary>向页面追加一个 style 元素，施加与 <see cref="CenterInjectCss"/> 相同的居中样式。</summary>
    public static string CenterInjectScript
    {
        get
        {
            // This repeats the rules of CenterInjectCss, so change both together. The CSS sits
            // inside a single-quoted JS string, so a single quote added to it would break the
            // script.
            return
                "var s=document.createElement('style');" +
                "s.textContent='html,body{margin:0;padding:0;width:100%;height:100%;display:flex;align-items:center;justify-content:center;background:#fff;overflow:hidden;}';" +
                "document.documentElement.appendChild(s);";
        }
    }

    /// <summary>面板常驻文案（照搬 macOS）。走 Core i18n。</summary>
    public static string ScanHint => L.T("用支付宝扫码完成支付");

    /// <summary>收银台回退到浏览器打开时的提示（照搬 macOS）。</summary>
    public static string FellBackToBrowserText => L.T("已在浏览器中打开收银台");

    /// <summary>内嵌收银台 8s 超时（照搬 macOS <c>AlipayCashier.embedTimeout</c>）。</summary>
    public static readonly TimeSpan EmbedTimeout = TimeSpan.FromSeconds(8);

    /// <summary>纯逻辑分支：内嵌收银台宿主是否可用（运行时可用即可内嵌）。</summary>
    public static bool CanEmbed(bool runtimeAvailable) => runtimeAvailable;

    /// <summary>决定是否应在浏览器打开收银台（内嵌不可用 → 浏览器）。
    /// 纯分支无副作用（调用方做实际开浏览器）。</summary>
    public static bool ShouldOpenBrowser(bool embedded) => !embedded;
}
