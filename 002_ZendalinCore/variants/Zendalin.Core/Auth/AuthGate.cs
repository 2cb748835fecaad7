/*
 * Holds the pure logic behind sign-in: whether a stored bearer token is still valid, parsing a
 * `/merge` preview from JSON, the possible results of a bind request, and the UI state for
 * phone-code login. Nothing here does I/O or keeps shared state. Button texts come from L.T
 * lookups.
 */
using System;
using System.Text.Json;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Auth;

/// <summary>Bearer 登录态判定（纯函数）。</summary>
public static class AuthGate
{
    /// <summary>
    /// Expiry is compared in Unix seconds and must be strictly later than now, so a token whose
    /// ExpiresAt equals now counts as logged out.
    /// </summary>
    public static bool IsLoggedIn(StoredToken token, DateTimeOffset now) =>
        token is not null
        && !string.IsNullOrEmpty(token.Token)
        && token.ExpiresAt > now.ToUnixTimeSeconds();
}

/// <summary>账号合并 `/merge` 预览：受让方将并入的记忆/词/句数 + 是否带走 Pro（纯 DTO 解析）。</summary>
public sealed record MergePreview(int Memories, int DictionaryTerms, int Phrases, bool Pro, long? ProUntil)
{
    public static MergePreview Parse(JsonElement e)
    {
        // Any non-object input gives an all-zero preview without Pro instead of throwing.
        if (e.ValueKind != JsonValueKind.Object) return new MergePreview(0, 0, 0, false, null);
        // A field that is missing, not a number or outside the Int32 range reads as 0; for
        // example, 3000000000 becomes 0.
        int Int(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
        // Only a JSON true counts; "true" as a string or the number 1 gives false.
        var pro = e.TryGetProperty("pro", out var p) && p.ValueKind == JsonValueKind.True;
        long? until = e.TryGetProperty("proUntil", out var u) && u.ValueKind == JsonValueKind.Number && u.TryGetInt64(out var l) ? l : null;
        return new MergePreview(Int("memories"), Int("dictionaryTerms"), Int("phrases"), pro, until);
    }
}

/// <summary>/auth/bind 意图的终态（纯判定）。Conflict 携带
/// 受让方预览 → 合并确认；BothPro = 双方均为 Pro，无法合并。</summary>
public sealed record BindOutcome
{
    public static BindOutcome Bound { get; } = new(true, false, null);
    public static BindOutcome BothPro { get; } = new(false, true, null);
    private BindOutcome(bool bound, bool bothPro, MergePreview? preview)
    { IsBound = bound; IsBothPro = bothPro; Preview = preview; }

    public bool IsBound { get; }
    public bool IsBothPro { get; }
    public bool NeedsMergeConfirm => Preview is not null;
    public MergePreview? Preview { get; }

    /// <summary>
    /// This is the only way to attach a preview, so NeedsMergeConfirm is true only for conflicts.
    /// </summary>
    public static BindOutcome Conflict(MergePreview preview) => new(false, false, preview);
}

public sealed record PhoneLoginState
{
    public PhoneLoginStage Stage { get; init; }
    public string Phone { get; init; } = "";
    /// <summary>非空 = 需提示。</summary>
    public string? ErrorMessage { get; init; }
    public DateTimeOffset? ResendAvailableAt { get; init; }
    public int ResendCooldownSeconds { get; init; }

    /// <summary>输入框可编辑界面判定器：Idle/CodeSent。</summary>
    public bool IsPhoneEditable => Stage is PhoneLoginStage.Idle or PhoneLoginStage.CodeSent;
    public bool IsCodeEditable => Stage is PhoneLoginStage.CodeSent;
    /// <summary>
    /// Resend needs a cooldown of exactly 0, so a negative value also blocks it.
    /// </summary>
    public bool CanResend => ResendCooldownSeconds == 0 && IsPhoneEditable;
    public bool CanSubmit => IsCodeEditable;

    /// <summary>冷却中显示「重新获取（x）」，已发送显示「重新获取」，否则「获取验证码」；
    /// Verifying 时提交按钮显示「登录中…」。</summary>
    public string SendCodeButtonText =>
        ResendCooldownSeconds > 0
            ? L.T("重新获取（{0}）", ResendCooldownSeconds)
            : (Stage == PhoneLoginStage.CodeSent ? L.T("重新获取") : L.T("获取验证码"));
    public string SubmitButtonText => Stage == PhoneLoginStage.Verifying ? L.T("登录中…") : L.T("登录");
}
