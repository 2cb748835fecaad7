/*
 * Runs UIA reads of the focused element and turns them into FocusedTextSnapshot results.
 * ReadFromUia does the synchronous work on the thread pool. ReadFromUiaAsync bounds the wait with
 * _readTimeout and turns timeout, cancellation and scheduling errors into ReadResult values.
 * RecordRead copies each result into the _last* diagnostics. ReadAsync then maps the result's
 * writability and selection to the caret and selection flags callers see.
 */
using System.Diagnostics;
using System.Windows.Automation;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// Uses the dictation read limits.
    /// </summary>
    public Task<FocusedTextSnapshot?> ReadAsync(CancellationToken ct = default)
        => ReadAsync(TextReadLimits.Dictation, ct);

    /// <summary>
    /// Reads text without a caret baseline. A null snapshot becomes an empty snapshot with Caret
    /// None only when there is no focus or the focus is a password field; only the no-focus case
    /// allows an unverified paste. Other failures, such as a timeout or an element with neither
    /// pattern, return null.
    /// </summary>
    public async Task<FocusedTextSnapshot?> ReadAsync(TextReadLimits limits, CancellationToken ct = default)
    {
        var read = await ReadFromUiaAsync(true, limits, ct, false).ConfigureAwait(false);
        var snap = read.Snapshot;

        if (snap == null)
        {
            if (read.Source is UiaReadSource.NoFocusedElement or UiaReadSource.Password)
            {
                return new FocusedTextSnapshot("", "", "")
                {
                    Caret = ResultCaret.None,
                    MayAcceptUnverifiedPaste = read.Source == UiaReadSource.NoFocusedElement,
                };
            }
            return null;
        }

        // A writable field with "abc" selected gives Caret Writable and Selection Writable. The
        // same selection in a read-only field gives Caret None and Selection ReadOnly. A
        // whitespace-only selection counts as none.
        return snap with
        {
            MayAcceptUnverifiedPaste = ProbeKindForPaste(read) == FocusProbeKind.Unknown,
            Caret = read.Writability switch
            {
                FocusWritability.Writable => ResultCaret.Writable,
                FocusWritability.ReadOnly => ResultCaret.None,
                _ => ResultCaret.Unknown,
            },
            Selection = string.IsNullOrWhiteSpace(snap.SelectedText)
                ? ResultSelection.None
                : read.Writability == FocusWritability.ReadOnly
                    ? ResultSelection.ReadOnly
                    : ResultSelection.Writable,
        };
    }

    /// <summary>
    /// Reads on a thread-pool thread with a bounded wait. The timeout only stops *waiting*;
    /// the read itself may still finish later and is then discarded.
    /// </summary>
    private async Task<ReadResult> ReadFromUiaAsync(
        bool wantText, TextReadLimits limits, CancellationToken ct,
        bool wantCaret = false)
    {
        // Task.Run gets CancellationToken.None, so the read always starts; only the wait observes
        // ct.
        var clock = Stopwatch.StartNew();
        var task = Task.Run(() => ReadFromUia(wantText, limits, wantCaret), CancellationToken.None);
        try
        {
            var result = await task.WaitAsync(_readTimeout, ct).ConfigureAwait(false);
            clock.Stop();
            RecordRead(result, (int)clock.ElapsedMilliseconds, wantText);
            return result;
        }
        catch (TimeoutException)
        {
            clock.Stop();
            // A timeout also adds to _readTimeoutCount. The abandoned task's late result is never
            // recorded.
            Interlocked.Increment(ref _readTimeoutCount);
            var result = ReadResult.CreateWithSource(UiaReadSource.TimedOut,
                $"（{_readTimeout.TotalMilliseconds:0} ms 内没读完，已放弃）");
            RecordRead(result, (int)clock.ElapsedMilliseconds, wantText);
            return result;
        }
        catch (OperationCanceledException)
        {
            clock.Stop();
            // Caller cancellation is reported with the TimedOut source and differs only in its
            // description.
            var result = ReadResult.CreateWithSource(UiaReadSource.TimedOut, "（调用方取消了）");
            RecordRead(result, (int)clock.ElapsedMilliseconds, wantText);
            return result;
        }
        catch (Exception exception)
        {
            clock.Stop();
            _lastError = "UIA 读调度失败: " + exception.GetType().Name + ": " + exception.Message;
            var result = ReadResult.CreateWithSource(UiaReadSource.Failed, "（读调度失败）");
            RecordRead(result, (int)clock.ElapsedMilliseconds, wantText);
            return result;
        }
    }

    /// <summary>
    /// Read source, time and char count change only for text reads, so a caret-only read during
    /// delivery keeps the last text read's figures. Focus fields change on every read. _lastError
    /// is replaced only when the read carries an error, so a clean read keeps an earlier message.
    /// </summary>
    private void RecordRead(ReadResult read, int millis, bool wantText)
    {
        if (wantText)
        {
            _lastReadSource = read.Source;
            _lastReadMillis = millis;
            _lastReadChars = read.Snapshot is null
                ? 0
                : read.Snapshot.ContextBefore.Length + read.Snapshot.ContextAfter.Length + read.Snapshot.SelectedText.Length;
        }

        _lastFocusWritability = read.Writability;
        _lastFocusDescription = read.FocusDescription;
        _lastFocusProcessId = read.ProcessId;
        _lastFocusIsOwnProcess = read.ProcessId != 0 && read.ProcessId == Environment.ProcessId;
        if (read.Error != null)
            _lastError = read.Error;
    }

    /// <summary>The one bounded UIA read. Synchronous on purpose: it runs behind a bounded wait.</summary>
    private static ReadResult ReadFromUia(
        bool wantText, TextReadLimits limits, bool wantCaret = false)
    {
        // Steps in order: get the focused element, read its properties, stop at a password field,
        // then try TextPattern, then ValuePattern, and otherwise report NoPattern. Each UIA call
        // is wrapped so that an exception becomes a result, never a throw.
        AutomationElement? focused;
        try { focused = AutomationElement.FocusedElement; }
        catch (Exception exception)
        {
            // 把取焦点那一步本身失败的事实留下来,以后排查才有据可查。
            return ReadResult.CreateWithSource(UiaReadSource.Failed, "（取焦点元素失败）") with
            {
                Error = "AutomationElement.FocusedElement 抛异常: " + exception.GetType().Name + ": " + exception.Message,
            };
        }
        if (focused is null)
            return ReadResult.CreateWithSource(UiaReadSource.NoFocusedElement, "（没有焦点元素）");

        var description = "（读不到元素属性）";
        var pid = 0;
        var isPassword = false;
        string? controlType = null;   // "ControlType.Edit" 一类的程序名
        string? className = null;     // Win32 窗口类
        // If reading properties throws, isPassword stays false and pid stays 0, and the read goes
        // on with a placeholder description.
        try
        {
            var info = focused.Current;
            isPassword = info.IsPassword;
            controlType = info.ControlType?.ProgrammaticName;
            className = info.ClassName;
            description = $"controlType={controlType ?? "?"} "
                        + $"class={(string.IsNullOrEmpty(className) ? "（空）" : className)} "
                        + $"keyboardFocusable={info.IsKeyboardFocusable} "
                        + $"enabled={info.IsEnabled} password={info.IsPassword}";
            pid = info.ProcessId;
        }
        catch (Exception exception)
        {
            description = "（读元素属性失败: " + exception.GetType().Name + "）";
        }

        // 密码框绝不读内容。
        if (isPassword)
        {
            return ReadResult.CreateWithSource(UiaReadSource.Password, description) with
            {
                ProcessId = pid,
                IsPassword = true,
            };
        }

        // TextPattern is tried first because it gives the selection and surrounding text;
        // ValuePattern only offers the whole value.
        TextPattern? text = null;
        try
        {
            if (focused.TryGetCurrentPattern(TextPattern.Pattern, out var textPattern))
                text = textPattern as TextPattern;
        }
        catch (Exception) { text = null; }

        if (text is not null)
        {
            var result = ReadViaTextPattern(text, description, pid, wantText, limits, wantCaret);
            // Both pattern paths attach the focused element and its control type and class, which
            // the paste check and the delivery policy use after this read.
            return result with
            {
                ObservationElement = focused,
                ControlType = controlType,
                ClassName = className,
            };
        }

        ValuePattern? value = null;
        try
        {
            if (focused.TryGetCurrentPattern(ValuePattern.Pattern, out var patternObject))
                value = patternObject as ValuePattern;
        }
        catch (Exception) { value = null; }

        if (value is not null)
        {
            var result = ReadViaValuePattern(value, description, pid, wantText, limits, wantCaret);
            return result with
            {
                ObservationElement = focused,
                ControlType = controlType,
                ClassName = className,
            };
        }

        return ReadResult.CreateWithSource(UiaReadSource.NoPattern, description) with
        {
            ProcessId = pid,
        };
    }
}
