/*
 * Builds subtitle and trailing-count texts for the personalization page rows from the login,
 * loading and error state.
 */
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

/// <summary>个性化页主行的文案逻辑:回退 PersonalizationPage.swift。</summary>
public static class PersonalizationRows
{
    public static string SkillsSubtitle => L.T("按触发词或语义自动调用的能力");

    /// <summary>
    /// Checked in order: logged out, then a non-blank error shown verbatim, then a blank active
    /// name giving generic text, else the active name formatted in.
    /// </summary>
    public static string SoulsSubtitle(bool loggedIn, string? errorMessage, string? activeName)
    {
        if (!loggedIn) return L.T("登录后同步语气、风格和表达偏好");
        if (!string.IsNullOrWhiteSpace(errorMessage)) return errorMessage!;
        if (string.IsNullOrWhiteSpace(activeName)) return L.T("语气、风格和表达偏好");
        return L.T("当前：{0}", activeName!);
    }

    /// <summary>
    /// Returns null, meaning no count, when logged out, loading or in error; otherwise returns the
    /// count as digits, including "0".
    /// </summary>
    public static string? TrailingCount(bool loggedIn, bool isLoading, string? errorMessage, int count)
    {
        if (!loggedIn || isLoading) return null;
        if (!string.IsNullOrWhiteSpace(errorMessage)) return null;
        return count.ToString();
    }
}
