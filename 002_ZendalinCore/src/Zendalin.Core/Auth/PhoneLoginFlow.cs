/*
 * Drives a code-based login, by SMS or by email, as a small state machine and exposes an immutable
 * snapshot that the UI can bind to. PhoneLoginFlow keeps a private PhoneLoginState and replaces it
 * through SetState on each transition, which raises StateChanged. The State getter overlays a live
 * resend countdown computed from the injected clock. The expected order is SendCodeAsync, which
 * normalizes the input and calls the send delegate, then VerifyAsync, which sends the stored value
 * with the code and keeps the returned token. PhoneLoginRules separately decides button order and
 * when to hint that only mainland numbers work.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Auth;

/// <summary>手机登录（短信验证码）页的界面状态，上层页面直接绑定即可。</summary>
public sealed record PhoneLoginState
{
    /// <summary>
    /// Every derived flag below depends on Stage; the flow moves it among EnteringPhone,
    /// SendingCode, CodeSent, Verifying and Done.
    /// </summary>
    public PhoneLoginStage Stage { get; init; }

    /// <summary>
    /// Holds the normalized value accepted by the last send, not the raw text in the box;
    /// VerifyAsync sends this value, and on the email channel it holds the address.
    /// </summary>
    public string Phone { get; init; } = "";

    /// <summary>
    /// Null means there is no error to show; successful transitions clear it, and rejected input
    /// sets it without changing Stage.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>允许再次点击「重新获取」的绝对时间（UTC）；<c>null</c>=现在可获取。是绝对时间而非
    /// 倒计时秒数，保证切走页面再回来倒计时不回弹。</summary>
    public DateTimeOffset? ResendAvailableAt { get; init; }

    /// <summary>距可重新获取还有几秒；0 即可获取。</summary>
    public int ResendCooldownSeconds { get; init; }

    /// <summary>手机号输入框可编辑（「输入手机号」页）。</summary>
    public bool IsPhoneEditable => Stage is PhoneLoginStage.EnteringPhone or PhoneLoginStage.CodeSent;

    /// <summary>验证码输入框可编辑（「验证码已发送」页）。</summary>
    public bool IsCodeEditable => Stage == PhoneLoginStage.CodeSent;

    /// <summary>「重新获取」可点：不在冷却内且当前页允许重新填手机号。</summary>
    public bool CanResend => ResendCooldownSeconds == 0 && IsPhoneEditable;

    /// <summary>「登录」按钮可点：当前在「验证码已发送」页。</summary>
    public bool CanSubmit => IsCodeEditable;

    /// <summary>按钮主标签：冷却中为「重新获取（{n}）」，否则按页面现状为「获取验证码/重新获取」。</summary>
    public string SendCodeButtonText => ResendCooldownSeconds > 0
        ? L.T("重新获取（{0}）", ResendCooldownSeconds)
        : Stage == PhoneLoginStage.CodeSent ? L.T("重新获取") : L.T("获取验证码");

    /// <summary>
    /// CanSubmit is false in Verifying, so this label changes while the button is disabled.
    /// </summary>
    public string SubmitButtonText => Stage == PhoneLoginStage.Verifying ? L.T("登录中…") : L.T("登录");
}

/// <summary>
/// 手机登录的纯逻辑编排：手机号前缀/位数、发送验证码（60s 冷却）、登录并写入凭证，对外暴露界面可直接绑定的
/// <see cref="PhoneLoginState"/>。不引用任何 UI 框架；HTTP 由调用方通过委托注入。
///
/// 验证码为「6 位纯数字」。
/// </summary>
public sealed class PhoneLoginFlow
{
    /// <summary>60 秒倒计时。</summary>
    private const int ResendCooldownSeconds = 60;
    /// <summary>
    /// Used for any exception that is not a BackendException carrying an error, and for unknown
    /// error codes.
    /// </summary>
    private static string FallbackMessage => L.T("登录失败，请稍后重试");

    private readonly Func<string, CancellationToken, Task> _sendCode;
    /// <summary>
    /// Receives the normalized phone or email and the code, and must return the token or throw; a
    /// throw is turned into an error message.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<StoredToken>> _verify;
    /// <summary>
    /// Every cooldown calculation reads this clock, so tests can fix time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Returns null to reject input; a non-null result is what gets sent and stored in State.Phone.
    /// </summary>
    private readonly Func<string, string?> _normalize;
    private readonly string _invalidMessage;

    /// <summary>
    /// <paramref name="sendCode"/> / <paramref name="verify"/> 由调用方注入 HTTP，规范化后的手机号作为参数传入。
    /// <paramref name="now"/> 缺省取 <see cref="DateTimeOffset.UtcNow"/>；<paramref name="normalize"/> 缺省取
    /// <see cref="NormalizePhone"/>（邮箱登录通道复用本类时传入 <see cref="NormalizeEmail"/>）。
    /// </summary>
    public PhoneLoginFlow(
        Func<string, CancellationToken, Task> sendCode,
        Func<string, string, CancellationToken, Task<StoredToken>> verify,
        Func<DateTimeOffset>? now = null,
        Func<string, string?>? normalize = null,
        string? invalidMessage = null)
    {
        _sendCode = sendCode;
        _verify = verify;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _normalize = normalize ?? NormalizePhone;
        _invalidMessage = invalidMessage ?? L.T("请输入正确的手机号");
    }

    /// <summary>邮箱登录通道：与手机登录共用状态机、发送冷却与失败处理，发送/登录委托换成邮箱的，并按邮箱规则
    /// 规范化输入。字段名沿用 <c>Phone</c>。</summary>
    public static PhoneLoginFlow ForEmail(
        Func<string, CancellationToken, Task> sendCode,
        Func<string, string, CancellationToken, Task<StoredToken>> verify,
        Func<DateTimeOffset>? now = null)
        => new(sendCode, verify, now, NormalizeEmail, L.T("请输入正确的邮箱地址"));

    /// <summary>校验邮箱：去两端空白、全小写、无空白字符、恰有一个且不在两端的 <c>@</c>，<c>@</c> 后域名含点且点
    /// 不在两端。不通过返回 <c>null</c>。</summary>
    public static string? NormalizeEmail(string? raw)
    {
        // Null input becomes null here and fails the IsNullOrEmpty check; lowercasing makes
        // differently cased entries give the same value.
        var email = raw?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(email) || email.Any(char.IsWhiteSpace))
        {
            return null;
        }

        var at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@') || at == email.Length - 1)
        {
            return null;
        }

        var domain = email[(at + 1)..];
        var dot = domain.IndexOf('.');
        return dot > 0 && dot < domain.Length - 1 ? email : null;
    }

    /// <summary>
    /// Each read copies the stored state with a freshly computed countdown, so a UI polling on a
    /// timer sees it tick without StateChanged firing.
    /// </summary>
    public PhoneLoginState State => _state with { ResendCooldownSeconds = GetCooldownRemainingSeconds() };

    /// <summary>登录成功后的凭证；未登录为 <c>null</c>。</summary>
    public StoredToken? Token { get; private set; }

    /// <summary>状态变化后触发，界面在该事件中读取 <see cref="State"/> 刷新。</summary>
    public event Action? StateChanged;

    /// <summary>
    /// 发送验证码（页面文案「获取验证码」）。输入规范化不通过时仅本地提示且不发起网络。
    /// 不在发送中 / 验证中 / 已完成且冷却结束时进入「发送中」，发送成功进入「验证码已发送」并启动 60s 冷却；
    /// 失败回到「输入手机号」并给出可读错误。
    /// </summary>
    public async Task SendCodeAsync(string rawPhone, CancellationToken ct = default)
    {
        // Ignores taps while a request is in flight, after login, or during cooldown, without
        // setting an error; this also blocks a second send started before the first finishes.
        if (_state.Stage is PhoneLoginStage.SendingCode or PhoneLoginStage.Verifying or PhoneLoginStage.Done
            || GetCooldownRemainingSeconds() > 0)
        {
            return;
        }

        var phone = _normalize(rawPhone);
        if (phone is null)
        {
            // Stage, Phone and any cooldown stay unchanged, so an invalid edit in CodeSent keeps
            // the previous number usable for VerifyAsync.
            SetState(_state with { ErrorMessage = _invalidMessage });
            return;
        }

        // Set before awaiting so that the UI shows sending and a re-entrant call hits the
        // SendingCode guard above.
        SetState(_state with { Stage = PhoneLoginStage.SendingCode, Phone = phone, ErrorMessage = null });
        try
        {
            // Because of ConfigureAwait(false), the code after this await, including StateChanged,
            // may run off the calling thread, so handlers that touch UI need to marshal.
            await _sendCode(phone, ct).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any exception lands here, including cancellation through ct. Clearing
            // ResendAvailableAt allows an immediate retry, and Stage returns to EnteringPhone even
            // if an earlier code was sent.
            SetState(_state with
            {
                Stage = PhoneLoginStage.EnteringPhone,
                ErrorMessage = MessageFor(exception),
                ResendAvailableAt = null,
            });
            return;
        }

        // The cooldown is stored as an absolute time: if _now() returns T, resend opens at T + 60
        // s however often State is read.
        SetState(_state with
        {
            Stage = PhoneLoginStage.CodeSent,
            ErrorMessage = null,
            ResendAvailableAt = _now().AddSeconds(ResendCooldownSeconds),
        });
    }

    /// <summary>提交登录（页面按钮「登录」）：仅在「验证码已发送」页且验证码为 6 位数字时发起网络；成功写入凭证并进入
    /// <see cref="PhoneLoginStage.Done"/>；失败回到「验证码已发送」展示错误。</summary>
    public async Task VerifyAsync(string code, CancellationToken ct = default)
    {
        // Outside CodeSent, including while Verifying, the call does nothing, which prevents
        // double submission.
        if (_state.Stage != PhoneLoginStage.CodeSent)
        {
            return;
        }

        if (!IsSmsCode(code))
        {
            // Stage stays CodeSent, so the user can correct the code without sending again.
            SetState(_state with { ErrorMessage = L.T("请输入 6 位数字验证码") });
            return;
        }

        SetState(_state with { Stage = PhoneLoginStage.Verifying, ErrorMessage = null });
        StoredToken token;
        try
        {
            // Uses the value stored at the last successful send, not the current contents of the
            // phone box.
            token = await _verify(_state.Phone, code, ct).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Returns to CodeSent with the existing cooldown untouched, so the user can retry the
            // code or resend once the countdown ends.
            SetState(_state with { Stage = PhoneLoginStage.CodeSent, ErrorMessage = MessageFor(exception) });
            return;
        }

        // Set before SetState so a StateChanged handler that sees Done can read the token.
        Token = token;
        SetState(_state with { Stage = PhoneLoginStage.Done, ErrorMessage = null });
    }

    /// <summary>把用户输入规范化为 11 位手机号；不合法返回 <c>null</c>。规则：去空白与 <c>-</c>；带 <c>+86</c> /
    /// <c>0086</c> / <c>86</c> 前缀且其后以 1[3-9] 开头时去掉前缀；结果须为 11 位数字且以 1[3-9] 开头。</summary>
    public static string? NormalizePhone(string? raw)
    {
        if (raw is null)
        {
            return null;
        }

        // Strips only hyphens and whitespace; other characters such as '+' or letters stay and
        // fail the digit check unless they form a prefix.
        var cleaned = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (ch is not '-' && !char.IsWhiteSpace(ch))
            {
                cleaned.Append(ch);
            }
        }

        var digits = cleaned.ToString();
        // Example: "+86 138-0000-0000" cleans to "+8613800000000"; "+86" matches, the rest
        // "13800000000" starts with 13, so digits becomes that 11-digit string.
        foreach (var prefix in CountryCodePrefixes)
        {
            if (!digits.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            var rest = digits[prefix.Length..];
            // 前缀后须以 1[3-9] 开头才去掉前缀。
            if (!HasMobilePrefix(rest))
            {
                // Stops at the first matching prefix even when the rest is not a mobile start, so
                // "8612…" keeps its "86" and then fails the 11-digit check.
                break;
            }

            digits = rest;
            break;
        }

        // Without a prefix, the input must already be 11 digits starting with 1[3-9].
        return IsMainlandPhone(digits) ? digits : null;
    }

    // 依次尝试国家码前缀，命中第一个即停止。
    private static readonly string[] CountryCodePrefixes = ["+86", "0086", "86"];

    /// <summary>以 1[3-9] 开头。</summary>
    private static bool HasMobilePrefix(string digits)
        => digits.Length >= 2 && digits[0] == '1' && (digits[1] is >= '3' and <= '9');

    /// <summary>中国大陆本机号：11 位数字且以 1[3-9] 开头。</summary>
    private static bool IsMainlandPhone(string digits)
        => digits.Length == 11 && HasMobilePrefix(digits) && IsAsciiDigits(digits.AsSpan(2));

    /// <summary>
    /// NotNullWhen(true) lets callers treat code as non-null after true; null, wrong length or
    /// "12345a" give false.
    /// </summary>
    private static bool IsSmsCode([NotNullWhen(true)] string? code)
        => code is { Length: 6 } && IsAsciiDigits(code);

    /// <summary>
    /// Accepts only ASCII '0'–'9', unlike char.IsDigit, which also accepts other Unicode digits; an
    /// empty span returns true, so callers check length first.
    /// </summary>
    private static bool IsAsciiDigits(ReadOnlySpan<char> text)
    {
        foreach (var ch in text)
        {
            if (ch is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }

    private int GetCooldownRemainingSeconds()
    {
        // No stored time means no cooldown.
        if (_state.ResendAvailableAt is not { } availableAt)
        {
            return 0;
        }

        var remaining = (availableAt - _now()).TotalSeconds;
        // Rounds up so the display never shows 0 while time remains: 59.2 s left gives 60, 0.1 s
        // gives 1, and a past time gives 0.
        return remaining <= 0 ? 0 : (int)Math.Ceiling(remaining);
    }

    /// <summary>
    /// Only a BackendException with a non-null Error maps through its Code; cancellation and other
    /// failures get the fallback text.
    /// </summary>
    private static string MessageFor(Exception exception) =>
        exception is BackendException { Error: { } error } ? CopyFor(error.Code) : FallbackMessage;

    /// <summary>
    /// Codes match exactly and case-sensitively; null or unknown codes fall through to the default.
    /// </summary>
    private static string CopyFor(string? code) => code switch
    {
        "invalid_phone" => L.T("手机号格式不正确，请检查后重试"),
        "invalid_code" => L.T("验证码格式不正确，请输入 6 位数字"),
        "code_rejected" => L.T("验证码不正确或已失效，请重新获取"),
        "sms_login_unavailable" => L.T("短信登录暂时不可用，请稍后重试或换一种登录方式"),
        "rate_limited" => L.T("请求过于频繁，请稍后再试"),
        "send_failed" => L.T("验证码发送失败，请稍后重试"),
        "phone_blocked" => L.T("该手机号已被限制登录，如有疑问请联系客服"),
        _ => FallbackMessage,
    };

    /// <summary>更新状态并推送 <see cref="StateChanged"/>。</summary>
    private void SetState(PhoneLoginState value)
    {
        // Replaces the whole record, so handlers always read a consistent snapshot through State.
        _state = value;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Starts with an empty phone, no error and no cooldown.
    /// </summary>
    private PhoneLoginState _state = new();
}

/// <summary>手机登录入口的界面规则：登录按钮排序与非大陆号码提示。</summary>
public static class PhoneLoginRules
{
    /// <summary>
    /// Compared case-insensitively; a null or other region puts the phone button last.
    /// </summary>
    public const string MainlandRegion = "CN";
    public const string DialCode = "+86";

    /// <summary>非大陆地区时手机号登录按钮排在最后。</summary>
    public static bool PhoneButtonLast(string? region)
        => !string.Equals(region, MainlandRegion, StringComparison.OrdinalIgnoreCase);

    /// <summary>输入看起来不是大陆手机号时返回 <c>true</c>，用于提示仅支持大陆号码；仍在输入国家码时不提示。</summary>
    public static bool ShowsNonMainlandHint(string? raw)
    {
        // Removes whitespace, parentheses and hyphens but keeps '+', so "+86 (138)" becomes
        // "+86138".
        var digits = Separators.Replace(raw ?? "", "");
        if (digits.Length == 0)
        {
            return false;
        }

        // Input that is still a prefix of "+86" or "0086", such as "+8" or "00", counts as a
        // country code being typed and shows no hint.
        if (DialCode.StartsWith(digits, StringComparison.Ordinal) || "0086".StartsWith(digits, StringComparison.Ordinal))
        {
            return false;
        }

        if (digits.StartsWith(DialCode, StringComparison.Ordinal))
        {
            digits = digits[3..];
        }
        else if (digits.StartsWith("0086", StringComparison.Ordinal))
        {
            digits = digits[4..];
        }
        else if (BareCountryCode.IsMatch(digits))
        {
            // The regex strips "86" only when 1[3-9] follows, so "8613" becomes "13"; any other
            // "86…" is kept whole and checked as a local number.
            digits = digits[2..];
        }
        else if (digits.StartsWith('+') || digits.StartsWith("00", StringComparison.Ordinal))
        {
            // Any other international prefix means a non-mainland number.
            return true;
        }

        if (!digits.All(char.IsAsciiDigit))
        {
            return true;
        }

        if (digits.Length == 0)
        {
            // Guards the index reads below.
            return false;
        }

        if (digits[0] != '1')
        {
            return true;
        }

        // Checked only once a second digit exists, so "1" alone shows no hint but "12" does.
        if (digits.Length >= 2 && digits[1] is < '3' or > '9')
        {
            return true;
        }

        // Shorter input may still be in progress and shows no hint; only more than 11 digits is
        // flagged.
        return digits.Length > 11;
    }

    /// <summary>
    /// The hyphen is last in the character class, so it is matched literally.
    /// </summary>
    private static readonly Regex Separators = new("[\\s()-]", RegexOptions.Compiled);
    private static readonly Regex BareCountryCode = new("^86(?=1[3-9])", RegexOptions.Compiled);
}
