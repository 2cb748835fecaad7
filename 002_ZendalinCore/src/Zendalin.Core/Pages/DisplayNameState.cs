/*
 * Holds the derived view state for the account screens as immutable records and static helpers.
 * These cover the nickname editor, the email or phone binding flow with its merge confirmation,
 * the account status card, the appearance mode mapping and the verification code boxes. Every
 * derived property is recomputed from the record's fields on each read. State changes are new
 * copies made with `with`, as in BindFlowState.Applied. Visible strings go through L.T on each
 * read rather than being stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zendalin.Core.Auth;
using Zendalin.Core.Profile;
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

/// <summary>编辑昵称 Sheet 的判定状态。纯编辑期反馈：首尾空白和换行不计数 / 没改不能保存 / 超限禁按钮，UI 只负责显示。</summary>
public sealed record DisplayNameEditorState(string Initial, string Name)
{
    /// <summary>
    /// Limit applies to the trimmed text and only disables saving; longer input is still accepted
    /// into Name.
    /// </summary>
    public const int MaxChars = 30;

    public static string SectionTitle
    {
        get => L.T("昵称");
    }
    public static string Placeholder
    {
        get => L.T("输入昵称");
    }
    public static string SaveButtonTitle
    {
        get => L.T("保存");
    }

    /// <summary>
    /// Initial keeps the value as given, possibly null, while Name gets "" instead of null so the
    /// Name-based properties can read it directly; CanSave guards Initial on its own.
    /// </summary>
    public static DisplayNameEditorState ForEdit(string current)
    {
        return new DisplayNameEditorState(current, current ?? "");
    }

    /// <summary>输入框真正的值，剥掉空白和换行。</summary>
    public string TrimmedName
    {
        get => TextCount.TrimWhitespaceAndNewlines(Name);
    }

    public int Count
    {
        // Length counts UTF-16 code units, so a character outside the basic plane counts as two
        // toward the limit.
        get => TrimmedName.Length;
    }

    /// <summary>"28/30"，给输入框右侧那个计数。</summary>
    public string CounterText
    {
        // Example: Name "  Ann\n" trims to "Ann", giving "3/30".
        get => $"{Count}/{MaxChars}";
    }

    /// <summary>超限之后计数变色，UI 自己取这个，别把颜色本身写进状态。</summary>
    public bool IsOverLimit
    {
        get => Count > MaxChars;
    }

    /// <summary>改了才能存、空着存不了、超限存不了。</summary>
    public bool CanSave
    {
        get
        {
            // Both sides are trimmed before an ordinal compare: Initial "Ann" with Name " Ann "
            // counts as unchanged and returns false, while "ann" differs by case and returns true;
            // an empty trimmed name or one over 30 never saves.
            if (Count > 0 && !IsOverLimit)
            {
                return !string.Equals(TrimmedName, TextCount.TrimWhitespaceAndNewlines(Initial ?? ""), StringComparison.Ordinal);
            }
            return false;
        }
    }

    /// <summary>没打字时露占位文案。</summary>
    public bool ShowPlaceholder => Name.Length == 0;
}

/// <summary>绑定邮箱 / 手机的 Sheet 状态。两种渠道走的是同一条路，区别只是看哪个渠道，界面文案从渠道推，
/// 别为邮箱和手机各抄一份页面。</summary>
public sealed record BindFlowState(
    LoginChannel Channel,
    string Identifier = "",
    string Code = "",
    bool CodeSent = false,
    bool IsBusy = false,
    string ErrorMessage = null,
    MergePreview Pending = null,
    bool IsBothPro = false)
{
    public static string SendCodeTitle
    {
        get => L.T("发送验证码");
    }
    public static string BindButtonTitle
    {
        get => L.T("绑定");
    }
    public static string MergeConfirmTitle
    {
        get => L.T("合并");
    }
    public static string CancelButtonTitle
    {
        get => L.T("取消");
    }

    public bool KeepsCodeForMergeRetry => true;

    public string Title => Channel == LoginChannel.Phone ? L.T("绑定手机号") : L.T("绑定邮箱");

    public string IdentifierPlaceholder => Channel == LoginChannel.Phone ? L.T("手机号") : L.T("邮箱");

    /// <summary>
    /// Uses plain whitespace trimming, not the newline-aware variant the nickname editor uses.
    /// </summary>
    public string TrimmedIdentifier => TextCount.TrimWhitespace(Identifier);

    public string TrimmedCode => TextCount.TrimWhitespace(Code);

    /// <summary>
    /// Only emptiness is checked here; the identifier's format is not validated.
    /// </summary>
    public bool CanSendCode => !IsBusy && TrimmedIdentifier.Length > 0;

    /// <summary>
    /// Requires CodeSent as well, so a code typed before sending does not enable binding.
    /// </summary>
    public bool CanSubmit => !IsBusy && CodeSent && TrimmedCode.Length > 0;

    public bool ShowMergeConfirm => Pending != null;

    /// <summary>
    /// When both accounts are Pro the section shows its message but no merge button, even if a
    /// preview is also pending.
    /// </summary>
    public bool ShowMergeButton => ShowMergeConfirm && !IsBothPro;

    public bool ShowMergeSection => ShowMergeConfirm || IsBothPro;

    public string MergeMessage
    {
        // A pending preview takes precedence over the both-Pro text; with neither, the message is
        // empty.
        get => Pending is { } p ? MergeConfirmText(p) : (IsBothPro ? AccountPageState.BothProText : "");
    }

    public static string MergeConfirmText(MergePreview p)
    {
        // p.Pro only picks the wording that mentions Pro; Memories and Phrases fill {0} and {1}.
        return p.Pro
            ? L.T("该账号已有一个 Zendalin 账号（{0} 条记忆、{1} 个常用语、含 Pro），合并到当前账号？此操作不可撤销。", p.Memories, p.Phrases)
            : L.T("该账号已有一个 Zendalin 账号（{0} 条记忆、{1} 个常用语），合并到当前账号？此操作不可撤销。", p.Memories, p.Phrases);
    }

    public bool ShowIdentifierPlaceholder => Identifier.Length == 0;

    public bool ShowCodePlaceholder => Code.Length == 0;

    public bool IsIdentifierEditable => !IsBusy;

    public bool IsCodeEditable => !IsBusy;

    public bool ShowError => ErrorMessage != null;

    /// <summary>把绑定结果折回状态：清掉忙碌和错误，需要合并时挂上预览。</summary>
    public BindFlowState Applied(BindOutcome outcome)
    {
        // Every branch clears busy and error while keeping Identifier, Code and CodeSent. A
        // successful bind drops any preview. Both-Pro sets its flag without a preview. Otherwise
        // outcome.Preview is attached and IsBothPro is reset.
        if (outcome.IsBound)
        {
            return this with
            {
                IsBusy = false,
                ErrorMessage = null,
                Pending = null
            };
        }
        if (outcome.IsBothPro)
        {
            return this with
            {
                IsBusy = false,
                ErrorMessage = null,
                Pending = null,
                IsBothPro = true
            };
        }
        return this with
        {
            IsBusy = false,
            ErrorMessage = null,
            Pending = outcome.Preview,
            IsBothPro = false
        };
    }
}

/// <summary>「我的」Tab 顶部那张卡片该长什么样：未登录 / Free / Pro 三种走同一张卡片，
/// 右侧动作文案随状态变化。</summary>
public sealed record AccountStatusCard(
    bool IsLoggedIn,
    bool IsPro,
    string Name,
    string DailyQuotaText,
    InviteRewards Invite = null)
{
    public const bool ProAvailable = true;

    public string Title
    {
        get
        {
            if (!IsLoggedIn)
            {
                return L.T("未登录");
            }
            // A null, empty or whitespace-only name falls back to the shared fallback name.
            return !string.IsNullOrWhiteSpace(Name) ? Name : AccountPageState.FallbackName;
        }
    }

    public string PlanBadgeText
    {
        get
        {
            if (!IsLoggedIn)
            {
                return null;
            }
            return IsPro ? "Pro" : "Free";
        }
    }

    public bool ShowProBadge => IsLoggedIn && IsPro;

    /// <summary>未登录是一句定位，Free 是额度，已登录 Pro 这行就不出了。</summary>
    public string Headline
    {
        get
        {
            if (!IsLoggedIn)
            {
                return L.T("跨设备同步你的统计");
            }
            // Free users see the quota text, or a syncing notice while it is still null; Pro
            // returns null so the row is hidden.
            return !IsPro ? (DailyQuotaText ?? L.T("正在同步额度")) : null;
        }
    }

    public string Subtitle
    {
        get
        {
            if (!IsLoggedIn)
            {
                return null;
            }
            // Invite 缺席时退回缺省值。
            return IsPro ? null : InvitePageState.Headline(Invite ?? InviteRewards.Default);
        }
    }

    /// <summary>
    /// Pro users get no visible action, yet ActionTitle and Action still return invite and
    /// OpenAccount values for them.
    /// </summary>
    public bool ShowAction => !IsLoggedIn || !IsPro;

    public string ActionTitle
    {
        get
        {
            if (!IsLoggedIn)
            {
                return L.T("登录");
            }
            return IsPro ? L.T("邀请好友") : L.T("升级到 Pro");
        }
    }

    public AccountCardAction Action
    {
        get
        {
            if (!IsLoggedIn)
            {
                return AccountCardAction.SignIn;
            }
            return IsPro ? AccountCardAction.OpenAccount : AccountCardAction.Upgrade;
        }
    }

    public string HelpText
    {
        get
        {
            if (!IsLoggedIn)
            {
                return L.T("登录使用 Zendalin");
            }
            return IsPro ? L.T("查看我的") : L.T("升级到 Pro");
        }
    }
}

/// <summary>外观跟随哪一档。All 按界面顺序排：跟随系统在前，浅色、深色其后。</summary>
public static class AppearanceModes
{
    /// <summary>
    /// Parse's fallback is System, the first entry here.
    /// </summary>
    public static readonly IReadOnlyList<AppearanceMode> All = new[]
    {
        AppearanceMode.System,
        AppearanceMode.Light,
        AppearanceMode.Dark
    };

    public static string Title(AppearanceMode mode)
    {
        return mode switch
        {
            AppearanceMode.Dark => L.T("深色"),
            AppearanceMode.Light => L.T("浅色"),
            _ => L.T("跟随系统")
        };
    }

    /// <summary>
    /// Each mode's storage string maps back to the same mode through Parse.
    /// </summary>
    public static string StorageValue(AppearanceMode mode)
    {
        return mode switch
        {
            AppearanceMode.Dark => "dark",
            AppearanceMode.Light => "light",
            _ => "system"
        };
    }

    /// <summary>没出现过的值一律当跟随系统处理。</summary>
    public static AppearanceMode Parse(string value)
    {
        // A null or unknown value matches the discard arm and yields System.
        return value switch
        {
            "dark" => AppearanceMode.Dark,
            "light" => AppearanceMode.Light,
            _ => AppearanceMode.System
        };
    }
}

/// <summary>验证码输入框里一格该长什么样。Core 不碰颜色，
/// "边框加重"这种表现层的事由 UI 根据 IsCurrent 决定。</summary>
public sealed record CodeCell(string Digit, bool IsCurrent);

/// <summary>验证码输入的纯整形：只留 ASCII 数字、最多取 6 位。
/// 粘贴或自动填充带着多余字符进来时静默截取，不报错。</summary>
public static class CodeEntry
{
    public const int Length = 6;

    public static string Sanitize(string raw)
    {
        // Example: "12-34 567" keeps digits only and takes the first six, giving "123456";
        // non-ASCII digits such as full-width ones are dropped.
        return new string(raw.Where(char.IsAsciiDigit).Take(Length).ToArray());
    }

    public static IReadOnlyList<CodeCell> Cells(string code, bool focused)
    {
        // 焦点落在下一个待填的格子，填满后停在最后一格。
        int focus = Math.Min(code.Length, Length - 1);
        List<CodeCell> cells = new List<CodeCell>();
        cells.AddRange(Enumerable.Range(0, Length)
            .Select(i => new CodeCell(i < code.Length ? code[i].ToString() : "", focused && i == focus)));
        return cells;
    }
}
