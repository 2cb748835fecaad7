/*
 * Turns an InstallAction and a version string into the localized texts and flags that an install
 * prompt window shows, with every string passed through L.T. The headline, body and both button
 * titles use upgrade wording only for OfferUpgrade. Every other action gets first-install wording.
 * The desktop-shortcut option appears only for OfferInstall.
 */
using Zendalin.Core.I18n;
using Zendalin.Core.Install;

namespace Zendalin.Core.Update;

/// <summary>
/// 安装提示窗口要展示的全部内容。纯数据投影，不依赖任何 UI 框架。
/// </summary>
public sealed record InstallOfferState(InstallAction Action, string Version)
{
    /// <summary>窗口标题。</summary>
    public static string Title => L.T("安装 Zendalin");

    /// <summary>首次安装时给用户的选项：装一个快捷方式。</summary>
    public static string DesktopShortcutLabel => L.T("创建桌面快捷方式");

    /// <summary>安装进行中的文字。</summary>
    public static string InstallingText => L.T("正在安装…");

    /// <summary>大标题。</summary>
    public string Headline => Action == InstallAction.OfferUpgrade
        ? L.T("把已安装的 Zendalin 更新到 {0}", Version)
        : L.T("把 Zendalin 安装到这台电脑");

    /// <summary>正文：说明安装或升级会带来什么。</summary>
    public string Body => Action == InstallAction.OfferUpgrade
        ? L.T("会替换掉已安装的旧版本，你的登录状态、历史与设置都会保留。")
        : L.T("安装后可以从开始菜单打开，开机自启与自动更新也会更可靠。不需要管理员权限。");

    /// <summary>主按钮。</summary>
    public string PrimaryButtonTitle => Action == InstallAction.OfferUpgrade
        ? L.T("更新")
        : L.T("安装");

    /// <summary>次要按钮。</summary>
    public string SecondaryButtonTitle => Action == InstallAction.OfferUpgrade
        ? L.T("取消")
        : L.T("暂不安装，直接运行");

    /// <summary>仅首次安装会给这个可选项。</summary>
    public bool ShowDesktopShortcutOption => Action == InstallAction.OfferInstall;

    /// <summary>失败时展示的正文：有原因时附上原因。</summary>
    public static string FailedText(string? detail)
    {
        // IsNullOrWhiteSpace treats null, empty and blank detail alike and returns the generic
        // message. Any other detail fills {0}, before a line break and the same hint to run now
        // and retry later from settings.
        return string.IsNullOrWhiteSpace(detail)
            ? L.T("安装没成功。你可以先直接运行，稍后在设置里再试。")
            : L.T("安装没成功：{0}\n你可以先直接运行，稍后在设置里再试。", detail);
    }
}
