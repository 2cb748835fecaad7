/*
 * Holds the low-level steps of delivery: recording and tracing each outcome, reading the
 * foreground window, saving the clipboard before it is overwritten, and injecting Ctrl+V, Ctrl+C
 * or Enter through SendInput. SaveClipboardSnapshot runs on the STA helper from the restore code.
 * When it can, it copies each format's raw data into ClipboardEntry items that RestoreAllFormats
 * later writes back. KeyInput builds every injected key event with a scan code and the InjectedTag
 * marker.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Zendalin.Core.Diagnostics;
using Zendalin.Core.Input;
using WpfClipboard = System.Windows.Clipboard;
using WpfIDataObject = System.Windows.IDataObject;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// Upper bound on the number of formats a full snapshot will try. A clipboard offering more
    /// formats keeps only the text fallback.
    /// </summary>
    private const int MaxSnapshotFormats = 48;

    /// <summary>
    /// Delivery results are recorded here. It stores the outcome, the character count and, when a
    /// stopwatch is given, the total elapsed time, then sends one DeliveryTrace built from the
    /// current _last* fields. The outcome is returned unchanged so callers can write return
    /// Deliver(...).
    /// </summary>
    private TextDeliveryOutcome Deliver(TextDeliveryOutcome outcome, int chars, Stopwatch? clock = null)
    {
        if (clock != null)
            _lastTotalMs = (int)clock.ElapsedMilliseconds;
        _lastDeliveredChars = chars;
        _lastDeliveryOutcome = outcome;
        _hasDeliveryOutcome = true;

        try
        {
            // The trace reads whatever the fields hold now. Fields that a path never reached keep
            // the values reset at the start of DeliverCoreAsync, or values left by earlier calls.
            TraceSink?.Invoke(new DeliveryTrace
            {
                Outcome = outcome.ToString(),
                Chars = chars,
                Probe = _lastFocusProbe.ToString(),
                ReadSource = _lastReadSource.ToString(),
                ProbeMs = _lastReadMillis,
                ForegroundProcess = _lastForegroundProcess,
                ForegroundClass = _lastForegroundClass,
                ForegroundIsOwn = _lastForegroundIsOwn,
                ForegroundChanged = _lastForegroundChanged,
                TargetAbovePrivilege = _lastTargetAbovePrivilege,
                FocusPid = _lastFocusProcessId,
                FocusIsOwn = _lastFocusIsOwnProcess,
                Clipboard = _lastClipboardDecision,
                OriginalFormats = _lastOriginalClipboardFormats,
                Verified = _lastClipboardWriteVerified,
                ClipboardRetries = ClipboardRetryCount,
                ModifierWaitMs = _lastModifierWaitMillis,
                HeldModifiers = _lastHeldModifiers,
                SendInputCount = _lastSendInputCount,
                SendInputError = _lastSendInputError,
                Restore = _lastClipboardRestore.ToString(),
                TotalMs = _lastTotalMs,
                Error = _lastError,
            });
        }
        catch (Exception) { /* 诊断回调出错不影响投递 */ }

        return outcome;
    }

    /// <summary>
    /// Public wrapper so callers can log the same foreground description that delivery uses.
    /// </summary>
    public static (string ProcessName, string Class, bool IsOwn) ForegroundSnapshot()
        => ReadForeground();

    /// <summary>
    /// Returns placeholder strings instead of throwing: one when there is no foreground window, one
    /// when the process id is 0, and a class of "-" when GetClassNameW returned no characters.
    /// IsOwn compares the window's process id with this process.
    /// </summary>
    private static (string ProcessName, string Class, bool IsOwn) ReadForeground()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
                return ("（没有前台窗口）", "-", false);

            // The buffer capacity is passed as the maximum count, so class names longer than
            // KeyWindowChars are cut short.
            var sb = new StringBuilder(KeyWindowChars);
            var c = GetClassNameW(hwnd, sb, sb.Capacity);
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0)
                return ("（读不到进程）", c > 0 ? sb.ToString() : "-", false);

            var own = (int)pid == Environment.ProcessId;
            var name = "（读不到进程名）";
            try
            {
                // The process may exit between reading its id and opening it. The name then stays
                // as the placeholder, while the class and ownership are still returned.
                using var p = Process.GetProcessById((int)pid);
                name = p.ProcessName;       // no .exe
            }
            catch (Exception) { /* exited meantime */ }
            return (name, c > 0 ? sb.ToString() : "-", own);
        }
        catch (Exception)
        {
            return ("（读前台窗口失败）", "-", false);
        }
    }

    /// <summary>
    /// Returns the clipboard text, or null when the clipboard holds no text or the STA read failed.
    /// </summary>
    public string? ReadClipboardText()
    {
        // 正在投递(或后台还原还没结束)时剪贴板里是我们自己写的文本,不读。
        if (_deliveryGate.CurrentCount == 0)
            return null;

        string? text = null;
        if (RunClipboardSta("读剪贴板文本", () => text = WpfClipboard.ContainsText() ? WpfClipboard.GetText() : null) != null)
            return null;
        return text;
    }

    /// <summary>
    /// Captures the clipboard before dictated text overwrites it. Text and the format list are
    /// always tried; full-format entries only when the clipboard is non-empty. A failed full
    /// snapshot is noted in the format description and still leaves a usable text backup. An STA
    /// failure goes into Error and makes the later restore fall back to clearing.
    /// </summary>
    private ClipboardSnapshot SaveClipboardSnapshot()
    {
        string? text = null;
        var isText = false;
        var isEmpty = true;
        var formatsDescription = "（读不到）";
        List<ClipboardEntry>? entries = null;
        string? snapshotNote = null;

        var error = RunClipboardSta("保存原剪贴板", () =>
        {
            // RunClipboardSta may run this lambda up to three times. Resetting here keeps a failed
            // attempt's entries or note from carrying into a later successful one.
            entries = null;
            snapshotNote = null;
            var data = WpfClipboard.GetDataObject();
            var formats = data?.GetFormats(autoConvert: false) ?? Array.Empty<string>();
            isEmpty = formats.Length == 0;
            formatsDescription = isEmpty ? "（空）" : string.Join(", ", formats);
            if (WpfClipboard.ContainsText())
            {
                text = WpfClipboard.GetText();
                isText = true;
            }

            if (data == null || isEmpty) return;

            // [无损还原] 在这里就尽量把全格式原始数据抠下来 —— 必须趁现在,
            // 听写文本还没盖掉它们。
            try { entries = ReadClipboardEntries(data, formats, out snapshotNote); }
            catch (Exception exception)
            {
                // 这里不能让它把整次备份判成不可用 —— 退回纯文本备份。
                entries = null;
                snapshotNote = "全格式快照失败（" + exception.GetType().Name + "），退回纯文本";
            }
        });

        // The note is appended to the format list, so diagnostics show both what the clipboard
        // held and why no full snapshot was kept.
        if (snapshotNote != null)
            formatsDescription = formatsDescription + " ｜ " + snapshotNote;

        return new ClipboardSnapshot(text, isText, isEmpty, formatsDescription, error, entries);
    }

    /// <summary>
    /// Copies each format's data under three limits: at most MaxSnapshotFormats formats, the
    /// policy's read time budget and its byte budget. It returns null when any limit is exceeded,
    /// so a partial snapshot is never used. Formats skipped by name, formats whose GetData throws
    /// or returns null, and formats the policy gives no shape are left out. If nothing is left,
    /// null is returned.
    /// </summary>
    private static List<ClipboardEntry>? ReadClipboardEntries(
        WpfIDataObject data, string[] formats, out string? note)
    {
        note = null;
        if (formats.Length > MaxSnapshotFormats)
        {
            note = $"格式有 {formats.Length} 种，超过上限，未做全格式快照";
            return null;
        }

        var clock = Stopwatch.StartNew();
        var entries = new List<ClipboardEntry>(formats.Length);
        long bytes = 0;

        foreach (var format in formats)
        {
            if (ClipboardFormatPolicy.IsSkippedByName(format)) continue;
            // The time budget is checked before each read, so one slow read can run past it, and
            // the overrun is only seen at the next format.
            if (clock.Elapsed > ClipboardFormatPolicy.SnapshotReadBudget)
            {
                note = $"读全格式快照超过 {ClipboardFormatPolicy.SnapshotReadBudget.TotalMilliseconds:0} ms，已放弃";
                return null;
            }

            object? value;
            try { value = data.GetData(format, autoConvert: false); }
            catch (Exception) { continue; }
            if (value == null) continue;

            // The value's runtime type is reduced to a kind, and ClipboardFormatPolicy.ShapeFor
            // decides from format and kind how it is kept. The casts below rely on the shape
            // matching that kind.
            var kind = value switch
            {
                string => ClipboardDataKind.String,
                string[] => ClipboardDataKind.StringArray,
                Stream => ClipboardDataKind.Stream,
                _ => ClipboardDataKind.Other,
            };

            switch (ClipboardFormatPolicy.ShapeFor(format, kind))
            {
                case ClipboardDataShape.Text:
                    var text = (string)value;
                    // Text counts two bytes per UTF-16 char: a 1,000-char string adds 2,000 toward
                    // the budget. File lists are counted the same way over all their paths.
                    bytes += text.Length * 2L;
                    entries.Add(new ClipboardEntry(format, text, null, null));
                    break;
                case ClipboardDataShape.FileList:
                    var files = (string[])value;
                    bytes += files.Sum(path => path.Length * 2L);
                    entries.Add(new ClipboardEntry(format, null, files, null));
                    break;
                case ClipboardDataShape.RawBytes:
                    var blob = ReadAllBytes((Stream)value);
                    bytes += blob.Length;
                    entries.Add(new ClipboardEntry(format, null, null, blob));
                    break;
                default:
                    // An unsupported shape skips the format and also skips the budget check, since
                    // nothing was added.
                    continue;
            }

            if (!ClipboardFormatPolicy.FitsBudget(bytes))
            {
                note = "原剪贴板体积超过上限，未做全格式快照";
                return null;
            }
        }

        return entries.Count == 0 ? null : entries;
    }

    /// <summary>
    /// MemoryStream.ToArray returns the whole buffer whatever its Position. Other streams are
    /// rewound when seekable and copied from there.
    /// </summary>
    private static byte[] ReadAllBytes(Stream stream)
    {
        if (stream is MemoryStream memory) return memory.ToArray();
        using var out_ = new MemoryStream();
        if (stream.CanSeek) stream.Position = 0;
        stream.CopyTo(out_);
        return out_.ToArray();
    }

    /// <summary>
    /// Sends a bare Enter only when no Ctrl, Alt, Shift or Win key is down, so the keystroke cannot
    /// become a shortcut. Returns true only when both events were injected; any exception gives
    /// false.
    /// </summary>
    public bool PressReturn()
    {
        if (IsKeyDown(KeyControl) || IsKeyDown(VkMenu) || IsKeyDown(VkShift)
            || IsKeyDown(VkLwin) || IsKeyDown(VkRwin))
            return false;

        try
        {
            var inputs = new[]
            {
                KeyInput(KeyReturn, up: false),
                KeyInput(KeyReturn, up: true),
            };
            var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<InputRecord>());
            return sent == inputs.Length;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Injects Ctrl down, V down, V up, Ctrl up and returns how many events SendInput accepted.
    /// error is null only when all four went in. errorCode comes from GetLastWin32Error only on a
    /// partial send; it is 0 otherwise, including when SendInput throws.
    /// </summary>
    private static uint SendControlV(out string? error, out int errorCode)
    {
        errorCode = 0;
        var inputs = new[]
        {
            KeyInput(KeyControl, up: false),
            KeyInput(KeyV, up: false),
            KeyInput(KeyV, up: true),
            KeyInput(KeyControl, up: true),
        };

        uint sent;
        try
        {
            sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<InputRecord>());
        }
        catch (Exception exception)
        {
            error = $"SendInput 抛异常: {exception.GetType().Name}: {exception.Message} —— Ctrl+V 没发出去。";
            return 0;
        }

        // GetLastWin32Error has to be read right after SendInput, before other calls can replace
        // the thread's last error.
        errorCode = sent == inputs.Length ? 0 : Marshal.GetLastWin32Error();
        if (sent == inputs.Length)
        {
            error = null;
            return sent;
        }

        error = $"SendInput 只注入了 {sent}/{inputs.Length} 个事件（Win32 error {errorCode}）—— Ctrl+V 可能被输入法拦下，"
                + "或目标窗口以更高权限运行（UIPI）。文本仍在剪贴板里。";
        return sent;
    }

    /// <summary>
    /// Same four-event sequence with C instead of V. Only an error message is reported, since the
    /// caller detects success from the clipboard sequence number.
    /// </summary>
    private static void SendControlC(out string? error)
    {
        var inputs = new[]
        {
            KeyInput(KeyControl, up: false),
            KeyInput(KeyC, up: false),
            KeyInput(KeyC, up: true),
            KeyInput(KeyControl, up: true),
        };

        try
        {
            var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<InputRecord>());
            error = sent == inputs.Length
                ? null
                : $"SendInput 只注入了 {sent}/{inputs.Length} 个事件（Win32 error {Marshal.GetLastWin32Error()}）—— Ctrl+C 没发全。";
        }
        catch (Exception exception)
        {
            error = $"SendInput 抛异常: {exception.GetType().Name}: {exception.Message} —— Ctrl+C 没发出去。";
        }
    }

    /// <summary>
    /// Builds one keyboard INPUT record with both the virtual key and its scan code filled in.
    /// extraInfo carries InjectedTag so these events can be told apart from real ones.
    /// </summary>
    private static InputRecord KeyInput(ushort key, bool up)
    {
        return new InputRecord
        {
            type = InputKeyboard,
            union = new InputUnion
            {
                keyboard = new KeyboardInputData
                {
                    virtualKey = key,
                    scanCode = ScanCodeFor(key),
                    flags = up ? KeyEventKeyup : KeyEventKeyDown,
                    time = 0,
                    extraInfo = InjectedTag,
                },
            },
        };
    }

    /// <summary>
    /// Calls MapVirtualKeyW with map type 0 (virtual key to scan code). It falls back to a fixed
    /// value for Ctrl, V and C when that returns 0 or throws. Any other key, Return included, falls
    /// back to 0.
    /// </summary>
    private static ushort ScanCodeFor(ushort key)
    {
        try
        {
            var scan = MapVirtualKeyW(key, 0);
            if (scan != 0)
                return (ushort)scan;
        }
        catch (Exception) { /* 退回固定扫描码 */ }

        return (ushort)(key switch
        {
            KeyControl => 29,
            KeyV => 47,
            KeyC => 46,
            _ => 0,
        });
    }
}
