/*
 * Maps an exception from a page action to one user-visible message. Session-token errors pass
 * their own message. Backend errors go through a fixed order: a service-unavailable text for 5xx
 * or outage codes, then a message marked user-facing, then raw server text for listed codes, then
 * a prefixed per-code text. Network exceptions and anything else get the prefix plus a generic
 * retry text.
 */
using System.Collections.Generic;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

/// <summary>各页面工具 helper:错误文案映射(回退 MemoriesPage.swift 的 pageErrorMessage)。</summary>
public static class PageErrors
{
    /// <summary>
    /// Codes whose server message may be shown unchanged; matched with ordinal, case-sensitive
    /// comparison.
    /// </summary>
    private static readonly HashSet<string> RawMessageSafeCodes =
        new(new[] { "bad_id", "knowledge_limit", "pro_required", "feature_off" }, StringComparer.Ordinal);

    /// <summary>
    /// The status code is not used; every status yields the same service-unavailable text.
    /// </summary>
    public static string FallbackText(int statusCode) => BackendException.ServiceUnavailableMessage;

    public static string Describe(Exception ex, string fallbackPrefix)
    {
        if (ex is SessionTokenException stEx) return stEx.Message;
        if (ex is BackendException b)
        {
            // A missing error or code becomes "", which matches no named code and ends in
            // CodeMessage's default branch.
            var code = b.Error?.Code ?? "";
            var serverMessage = b.Error?.Message ?? "";

            // This is checked first, so a 5xx response outranks even a user-facing message, and it
            // gets no fallbackPrefix.
            if (b.StatusCode >= 500
                || code is "server_busy" or "internal" or "push_store_unavailable"
                    or "alipay_unavailable" or "alipay_create_failed"
                    or "malformed_response")
                return BackendException.ServiceUnavailableMessage;

            // 白名单用户可见文案:无视错误码映射,直接呈现服务端文案。
            if (b.Error is { IsMessageMarkedUserFacing: true } markedError
                && markedError.UserFacingMessage() is { } userFacing)
                return userFacing;

            // For "bad_id" with a non-empty server message, that message is returned as-is. With
            // an empty message it falls through to the prefixed mapped text.
            if (serverMessage.Length > 0 && RawMessageSafeCodes.Contains(code))
                return serverMessage;
            return fallbackPrefix + CodeMessage(code, b.StatusCode);
        }
        if (ex is System.Net.Http.HttpRequestException
            or TaskCanceledException
            or TimeoutException
            or System.Net.Sockets.SocketException)
            return fallbackPrefix + L.T("网络异常,请稍后再试");
        return fallbackPrefix + L.T("请稍后重试");
    }

    /// <summary>
    /// Unknown or empty codes reach FallbackText, so the caller gets the prefix plus the
    /// service-unavailable text.
    /// </summary>
    private static string CodeMessage(string c, int status) => c switch
    {
        "validation_failed" => L.T("内容不符合要求（长度或格式），请修改后重试"),
        "bad_id" => L.T("这条记录的编号不合法，请刷新列表后重试"),
        "not_found" => L.T("这条记录在服务端已经不存在了，请刷新列表"),
        "bad_request" or "invalid_json" => L.T("请求格式不正确，请刷新后重试"),
        "invalid_display_name" => L.T("昵称不符合要求，请换一个再试"),
        "unknown_plan" => L.T("套餐已经变更，请重新打开升级页"),
        "unauthorized" => L.T("登录已过期，请重新登录"),
        _ => FallbackText(status),
    };
}
