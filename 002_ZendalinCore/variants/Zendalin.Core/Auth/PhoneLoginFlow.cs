/*
 * Runs one code-login session as a state machine over immutable PhoneLoginState snapshots.
 * SendCodeAsync normalizes the contact, calls the injected sender, and moves to SendingCode and
 * then CodeSent. VerifyAsync then passes the stored contact and a 6-digit code to the injected
 * verifier, moving through Verifying to Done. Every transition goes through SetState, which swaps
 * the snapshot and raises StateChanged. The resend cooldown is stored as an absolute instant and
 * turned into seconds on each read using the injected clock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Zendalin.Core.Auth;

/// <summary>
/// 邮箱 / 手机验证码登录的纯流程状态机。
///
/// 把「填触达 → 发验证码 → 校验码 → 出令牌」的阶段切换从 UI 里拆出来，输入校验
/// （邮箱格式 / 11 位手机号）、60s 重发冷却、错误文案归一都不依赖平台 —— 测试覆盖
/// 这些分支后，UI 层只保留薄薄的 await + 渲染。verify 成功终止于 <see cref="StoredToken"/>，
/// Done 状态交由调用方接棒。
///
/// <para><b>重发冷却</b>（U1「发送后 60s 内不可重发」）起算于发送成功之后：发送进行中的
/// 重复点击由 SendingCode 阶段挡住，发送失败不起算冷却，避免「请求根本没发出去却在
/// 等 60s」这种把积压变成更长锁止的拒绝服务形态。时刻取自注入的时钟（默认 UTC）。</para>
///
/// <para><b>错误文案归一</b>：用户可见消息只从稳定的 <see cref="BackendError.Code"/> 归一，
/// 绝不直出 <see cref="BackendError.Message"/>。</para>
///
/// <para><b>并发合同</b>：一个实例 = 一次登录会话，不跨线程共享；<see cref="State"/>
/// 每次读取都是不可变快照，并发读（UI 线程）安全。</para>
/// </summary>
public sealed class PhoneLoginFlow
{
    private const int CooldownSeconds = 60;

    /// <summary>
    /// NormalizePhone stops at the first prefix the cleaned input starts with, whether or not that
    /// prefix ends up stripped.
    /// </summary>
    private static readonly string[] DialPrefixes = ["+86", "0086", "86"];

    /// <summary>
    /// Receives the already-normalized contact; any exception it throws counts as a failed send.
    /// </summary>
    private readonly Func<string, CancellationToken, Task> _sendCode;
    /// <summary>
    /// Called with the contact recorded at send time plus the code; its result becomes Token.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<StoredToken>> _verify;
    /// <summary>
    /// The same clock sets and reads the cooldown, so tests can inject a fake time source.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Returns null for invalid input; phone rules by default, email rules via ForEmail.
    /// </summary>
    private readonly Func<string, string?> _normalize;
    private readonly string _invalidMessage;
    /// <summary>
    /// Holds no live cooldown count; State adds one on every read.
    /// </summary>
    private PhoneLoginState _state = new();

    private static string FallbackMessage => I18n.L.T("登录失败，请稍后重试");

    /// <summary>
    /// 默认注入 <c>Zendalin.Client.AuthClient.SendSmsCodeAsync</c>（空白 region 即中国大陆）。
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
        _now = now ?? (static () => DateTimeOffset.UtcNow);
        _normalize = normalize ?? NormalizePhone;
        _invalidMessage = invalidMessage ?? I18n.L.T("请输入正确的手机号");
    }

    /// <summary>
    /// 邮箱触达流（双渠道统一资源模型）：发送即创建或恢复同渠道
    /// PendingRegistration，校验硬绑定该邮箱；退出 / 杀进程后无 token 再登录，
    /// 只要服务端 PendingRegistration 未消费即从同一个地方继续（换触达名 = 新账号）。
    /// 限流由服务端执行，非 2xx 经 BackendException 进入统一的错误文案归一。
    /// </summary>
    public static PhoneLoginFlow ForEmail(
        Func<string, CancellationToken, Task> sendCode,
        Func<string, string, CancellationToken, Task<StoredToken>> verify,
        Func<DateTimeOffset>? now = null)
        => new(
            sendCode,
            verify,
            now,
            normalize: NormalizeEmail,
            invalidMessage: I18n.L.T("请输入正确的邮箱地址"));

    /// <summary>
    /// 邮箱格式的实用子集：非空、内部无空白、恰好一个 '@'（不在首尾），且域部第一个
    /// '.' 既不在域部开头也不在末尾。非法 → null，调用方走 invalidMessage。
    /// 规范化 = 去首尾空白 + 整体小写。
    /// </summary>
    public static string? NormalizeEmail(string? raw)
    {
        var email = raw?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(email) || email.Any(char.IsWhiteSpace))
            return null;
        var at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@') || at == email.Length - 1)
            return null;
        var domain = email[(at + 1)..];
        var dot = domain.IndexOf('.');
        return dot > 0 && dot < domain.Length - 1 ? email : null;
    }

    public PhoneLoginState State
    {
        // The cooldown is recomputed from the clock on each read, so a UI polling State sees it
        // count down without any StateChanged event.
        get => _state with { ResendCooldownSeconds = RemainingCooldown() };
    }

    /// <summary>verify 成功后的令牌（仅 <see cref="PhoneLoginStage.Done"/> 非 null）。</summary>
    public StoredToken? Token { get; private set; }

    public event Action? StateChanged;

    /// <summary>
    /// 触发发送：校验号码 → SendingCode → 成功进入 CodeSent 并起算 60s 冷却。
    /// <see cref="PhoneLoginStage.SendingCode"/> 阶段的重复点击（双击防抖）、校验中 / 已完成
    /// 阶段与冷却期内的点击为 no-op。发送失败回到号码输入阶段 + 错误文案。
    /// </summary>
    public async Task SendCodeAsync(string rawPhone, CancellationToken ct = default)
    {
        // SendingCode is set below before awaiting, so a second click during a send returns here.
        if (_state.Stage is PhoneLoginStage.SendingCode or PhoneLoginStage.Verifying or PhoneLoginStage.Done)
            return;
        if (RemainingCooldown() > 0)
            return;

        var phone = _normalize(rawPhone);
        if (phone is null)
        {
            // Invalid input only sets the error text; the stage and any earlier contact stay
            // unchanged.
            SetState(_state with { ErrorMessage = _invalidMessage });
            return;
        }

        SetState(_state with { Stage = PhoneLoginStage.SendingCode, Phone = phone, ErrorMessage = null });
        try
        {
            // After this await with ConfigureAwait(false), the SetState calls below and their
            // StateChanged handlers may run on a thread-pool thread.
            await _sendCode(phone, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every exception lands here, including cancellation. Clearing ResendAvailableAt means
            // a failed send never starts the 60 s wait.
            SetState(_state with
            {
                Stage = PhoneLoginStage.EnteringPhone,
                ErrorMessage = MapError(ex),
                ResendAvailableAt = null,
            });
            return;
        }

        // The cooldown starts only after success: sent at time t, resend is allowed from t + 60 s.
        SetState(_state with
        {
            Stage = PhoneLoginStage.CodeSent,
            ErrorMessage = null,
            ResendAvailableAt = _now().AddSeconds(CooldownSeconds),
        });
    }

    /// <summary>
    /// 提交验证码：6 位数字 → Verifying → 成功进入 Done（<see cref="Token"/> 就绪）。
    /// 非 CodeSent 阶段 no-op；格式不合法停在 CodeSent 并给「请输入 6 位数字验证码」。
    /// 校验失败回到 CodeSent + 错误文案。
    /// </summary>
    public async Task VerifyAsync(string code, CancellationToken ct = default)
    {
        if (_state.Stage != PhoneLoginStage.CodeSent)
            return;
        if (!IsValidCode(code))
        {
            SetState(_state with { ErrorMessage = I18n.L.T("请输入 6 位数字验证码") });
            return;
        }

        SetState(_state with { Stage = PhoneLoginStage.Verifying, ErrorMessage = null });
        StoredToken token;
        try
        {
            // Uses the normalized contact recorded when the code was sent, not whatever the input
            // holds now.
            token = await _verify(_state.Phone, code, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Returning to CodeSent keeps ResendAvailableAt, so a failed verify neither resets nor
            // shortens the cooldown.
            SetState(_state with { Stage = PhoneLoginStage.CodeSent, ErrorMessage = MapError(ex) });
            return;
        }

        // Token is set before the Done transition, so StateChanged handlers already see it.
        Token = token;
        SetState(_state with { Stage = PhoneLoginStage.Done, ErrorMessage = null });
    }

    /// <summary>
    /// 大陆手机号规范化：去掉 '-' 与空白，剥掉其后紧接 1[3-9] 的 +86 / 0086 / 86 拨号前缀，
    /// 结果须为 11 位数字且以 1[3-9] 开头；否则 null。
    /// </summary>
    public static string? NormalizePhone(string? raw)
    {
        if (raw is null)
            return null;

        var builder = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // '+' is kept so "+86" can match; for example, "+86 138-0013-8000" becomes
            // "+8613800138000".
            if (ch != '-' && !char.IsWhiteSpace(ch))
                builder.Append(ch);
        }

        var phone = builder.ToString();
        foreach (var prefix in DialPrefixes)
        {
            if (!phone.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            var rest = phone[prefix.Length..];
            // If what follows is not 1[3-9], the prefix stays. "8612345678901" is then rejected as
            // 13 characters long.
            if (HasMobilePrefix(rest))
                phone = rest;
            break;
        }

        return IsMainlandMobile(phone) ? phone : null;
    }

    private static bool HasMobilePrefix(string value) =>
        value.Length >= 2 && value[0] == '1' && value[1] is >= '3' and <= '9';

    /// <summary>
    /// Characters 0–1 are already checked by HasMobilePrefix, so only index 2 onward needs the
    /// digit test.
    /// </summary>
    private static bool IsMainlandMobile(string value) =>
        value.Length == 11 && HasMobilePrefix(value) && IsAllDigits(value.AsSpan(2));

    private static bool IsValidCode([NotNullWhen(true)] string? code) =>
        code is { Length: 6 } && IsAllDigits(code);

    private static bool IsAllDigits(ReadOnlySpan<char> value)
    {
        foreach (var ch in value)
        {
            // Only ASCII '0'–'9' count; full-width digits fail.
            if (ch is < '0' or > '9')
                return false;
        }
        return true;
    }

    private int RemainingCooldown()
    {
        if (_state.ResendAvailableAt is not { } availableAt)
            return 0;
        var remaining = (availableAt - _now()).TotalSeconds;
        // Rounded up so the count shows 1 until the instant passes: 0.2 s left gives 1, and 59.3 s
        // gives 60.
        return remaining <= 0 ? 0 : (int)Math.Ceiling(remaining);
    }

    /// <summary>
    /// Only a BackendException carrying an Error gets code-specific text. Any other exception, or
    /// an unknown code, gets the fallback.
    /// </summary>
    private static string MapError(Exception ex) =>
        ex is BackendException { Error: { } error } ? MapErrorCode(error.Code) : FallbackMessage;

    private static string MapErrorCode(string? code) => code switch
    {
        "invalid_phone" => I18n.L.T("手机号格式不正确，请检查后重试"),
        "invalid_code" => I18n.L.T("验证码格式不正确，请输入 6 位数字"),
        "code_rejected" => I18n.L.T("验证码不正确或已失效，请重新获取"),
        "sms_login_unavailable" => I18n.L.T("短信登录暂时不可用，请稍后重试或换一种登录方式"),
        "rate_limited" => I18n.L.T("请求过于频繁，请稍后再试"),
        "send_failed" => I18n.L.T("验证码发送失败，请稍后重试"),
        "phone_blocked" => I18n.L.T("该手机号已被限制登录，如有疑问请联系客服"),
        _ => FallbackMessage,
    };

    private void SetState(PhoneLoginState next)
    {
        _state = next;
        // Handlers run synchronously on whichever thread made the transition.
        StateChanged?.Invoke();
    }
}
