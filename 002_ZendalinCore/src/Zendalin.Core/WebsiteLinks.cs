using System.Globalization;
using Zendalin.Core.I18n;

namespace Zendalin.Core;

/// <summary>
/// 官网上各页的地址。简体中文走站点根，其他语言在路径前加语言标签。
/// </summary>
public static class WebsiteLinks
{
    const string Origin = "https://zendalin.example";

    public static string Home => Link("/");
    public static string Download => Link("/download");
    public static string Privacy => Link("/privacy");
    public static string Terms => Link("/terms");
    /// <summary>礼品卡、优惠码的兑换页。</summary>
    public static string Redeem => Link("/redeem");

    /// <summary>官网的域名，设置页「官网」那一行显示它。</summary>
    public static string Host() => new Uri(Origin).Host;

    /// <summary><paramref name="path"/> 以 / 开头；不给 <paramref name="lang"/> 就用当前界面语言。</summary>
    public static string Link(string path, AppLanguage? lang = null)
    {
        var language = lang ?? L.Language;
        return language == AppLanguages.Source ? Origin + path : Origin + "/" + language.Tag() + path;
    }

    /// <summary>系统设置里的地区（两字母，如 CN），只用来排登录方式的先后。</summary>
    public static string SystemRegion() => RegionInfo.CurrentRegion.TwoLetterISORegionName;
}
