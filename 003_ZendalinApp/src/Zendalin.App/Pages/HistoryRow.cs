using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Zendalin.Core.History;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// 单条历史的视图绑定对象. 持有 <see cref="InteractionLog"/> 领域层原始数据,
/// 用 <see cref="HistoryPageState"/> 的 Core actions 计算 UI 字符串和可见性,
/// 对外暴露 WPF 可以 Binding 的字符串 + Visibility 属性.
/// </summary>
/// <remarks>
/// <para>
/// 为什么要一个 VM 包装: ListBox 的 DataTemplate Binding 默认只能绑公开属性,
/// 而 InteractionLog 是 record 领域模型, 字段命名和 UI 术语耦合 (e.g. `Kind`).
/// 用 VM 适配一次, 模板就能直接 `{Binding RowPreview}` 读, 将来重写模板/换版也不用动 InteractionLog.
/// </para>
/// <para>
/// Retry/Copied 两个复合状态单独暴露为 RetryEnabled / CopiedVisibility 属性,
/// 因为它们不属于任何 Core action 的输出, 由调用方按操作改写.
/// 更新走 <see cref="PropertyChangedEventHandler"/> 让 WPF 自动刷新.
/// </para>
/// </remarks>
public sealed class HistoryRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Every display value is computed once here. Apart from retry and copied state the row is
    /// fixed, so a changed log needs a new row built through All.
    /// </summary>
    private HistoryRow(InteractionLog log, Func<string, string?> recordingPath, bool isFirst)
    {
        Source = log;

        // 纯 Core action 计算, 构造时一次性拍平成稳定属性 (避免 Binding 每次读都重算).
        Time              = HistoryPageState.TimeLabel(log.CreatedAt);
        Title             = log.DisplayTitle;
        Glyph             = HistoryPageState.KindGlyph(log);
        Preview           = HistoryPageState.ListText(log);
        ViewResultTitle   = L.T(log.IsQuestion ? "查看回答" : "查看原文");

        // 可见性派生字段, Binding 直接绑 Visibility (省一层转换器).
        ViewResultVisibility = log.IsQuestion || (log.IsTranslation && !string.IsNullOrWhiteSpace(log.InputText))
            ? Visibility.Visible : Visibility.Collapsed;
        FailedVisibility     = log.IsFailed ? Visibility.Visible : Visibility.Collapsed;
        SourceLabel          = log.SourceLabel is null ? "" : L.T(log.SourceLabel);
        SourceVisibility     = log.SourceLabel is null ? Visibility.Collapsed : Visibility.Visible;
        DividerVisibility    = isFirst ? Visibility.Collapsed : Visibility.Visible; // 第一行不画顶部分割线

        // Retry 可见性 = CanRetry + 录音有磁盘件.
        var retryableStyle = HistoryPageState.CanRetry(log);
        // A null path means no recording on disk. Both retry and save-recording need the file, so
        // a missing file hides retry and disables saving even when the log itself allows them.
        var hasAudio      = recordingPath(log.AudioFileName) is not null;
        RetryVisibility   = retryableStyle && hasAudio ? Visibility.Visible : Visibility.Collapsed;
        CanSaveRecording  = HistoryPageState.CanSaveRecording(log) && hasAudio;
    }

    /// <summary>底层历史记录, 复制/编辑/删除时要拿原始数据时走这条绑定.</summary>
    public InteractionLog Source { get; }

    /// <summary>显示时间 "06-05 10:53".</summary>
    public string Time { get; }

    /// <summary>行标题: 句子的第一行 / 翻译是片段 / 问答是问题.</summary>
    public string Title { get; }

    /// <summary>动词按钮文字 (查看回答 / 查看原文).</summary>
    public string ViewResultTitle { get; }

    /// <summary>动词按钮可见性.</summary>
    public Visibility ViewResultVisibility { get; }

    /// <summary>左上角类型图标.</summary>
    public string Glyph { get; }

    /// <summary>顶部分割线: 第一行不显示, 其余显示.</summary>
    public Visibility DividerVisibility { get; }

    /// <summary>预览文本, 走 <see cref="HistoryPageState.ListText"/> 的规则.</summary>
    public string Preview { get; }

    /// <summary>失败时的红色叹号可见性.</summary>
    public Visibility FailedVisibility { get; }

    /// <summary>模式标签 (自由表达 / 附近最佳 / 迂回表达 ...), 为空时组件隐藏.</summary>
    public string? SourceLabel { get; }

    /// <summary>标签可见性.</summary>
    public Visibility SourceVisibility { get; }

    /// <summary>是否可保存录音: 记录允许保存且磁盘有录音时为真.</summary>
    public bool CanSaveRecording { get; }

    // ---- 可写状态字段, 调用方按操作改 ----

    private bool _retryEnabled = true;      // 重试中禁用按钮
    private bool _copied;                    // 复制成功后闪勾
    /// <summary>
    /// MarkCopied bumps this and ClearCopied acts only on the latest value. Example: a click
    /// returns 1 and a second click returns 2. The first timer's ClearCopied(1) is then ignored,
    /// and only ClearCopied(2) hides the tick.
    /// </summary>
    private int _copyStamp;                  // 连点防抖, 旧计时器不抹新状态

    /// <summary>重试按钮可见性, 来自 <see cref="HistoryPageState.CanRetry"/> + 录音可用.</summary>
    public Visibility RetryVisibility { get; }

    /// <summary>重试按钮是否可点击, 重试中为 false (防止重复提交).</summary>
    public bool RetryEnabled
    {
        get => _retryEnabled;
        private set => _retryEnabled = value;
    }

    /// <summary>标记开始重试, 禁用按钮.</summary>
    public void SetRetrying(bool retrying)
    {
        // The property setter raises no change event, so toggle retry state through this method or
        // the button will not refresh.
        RetryEnabled = !retrying;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RetryEnabled)));
    }

    /// <summary>复制成功勾号可见性.</summary>
    public Visibility CopiedVisibility => _copied ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>标记复制成功, 返回 stamp 供调用方设置计时器复位.</summary>
    public int MarkCopied()
    {
        _copied = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CopiedVisibility)));
        // Pre-increment makes the returned stamp equal the current one, so the first click returns
        // 1.
        return ++_copyStamp;
    }

    /// <summary>计时器到点复位, stamp 不匹配说明状态已被新点击改写, 不抹.</summary>
    public void ClearCopied(int stamp)
    {
        if (stamp != _copyStamp) return;
        _copied = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CopiedVisibility)));
    }

    /// <summary>一次性把一批 InteractionLog 映射成视图对象.</summary>
    /// <param name="logs">原始历史记录.</param>
    /// <param name="recordingPath">录音文件名 → 磁盘全路径.</param>
    public static IReadOnlyList<HistoryRow> All(IReadOnlyList<InteractionLog> logs, Func<string, string?> recordingPath)
    {
        // The Select index marks only the first log in the given order as first, so that row alone
        // loses its divider. Empty input gives an empty list.
        return [.. logs.Select((log, i) => new HistoryRow(log, recordingPath, isFirst: i == 0))];
    }
}
