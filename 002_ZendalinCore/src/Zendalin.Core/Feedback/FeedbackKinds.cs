using Zendalin.Core.I18n;

namespace Zendalin.Core.Feedback;

/// <summary>反馈的种类。</summary>
public enum FeedbackKind
{
    /// <summary>用着出问题了。</summary>
    Bug,
    /// <summary>希望它能做什么。</summary>
    Idea,
    /// <summary>其他。</summary>
    Other,
}

/// <summary>反馈种类的静态资料。</summary>
public static class FeedbackKinds
{
    /// <summary>可选种类，按显示顺序。</summary>
    public static IReadOnlyList<FeedbackKind> All { get; } =
    [
        FeedbackKind.Bug,
        FeedbackKind.Idea,
        FeedbackKind.Other,
    ];

    /// <summary>该种类的协议字面量：<c>"bug" | "idea" | "other"</c>。</summary>
    public static string Wire(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Bug => "bug",
        FeedbackKind.Idea => "idea",
        FeedbackKind.Other => "other",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>该种类的标题。</summary>
    public static string Title(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Bug => L.T("遇到问题"),
        FeedbackKind.Idea => L.T("功能建议"),
        _ => L.T("其他"),
    };

    /// <summary>该种类的输入框占位。</summary>
    public static string Placeholder(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Bug => L.T("遇到了什么问题？在哪个 App 里、做了什么、看到了什么"),
        FeedbackKind.Idea => L.T("希望 Zendalin 加什么、改什么"),
        _ => L.T("想对我们说的话"),
    };
}
