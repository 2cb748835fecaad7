/*
 * Runs a low-level keyboard hook on its own message-loop thread and turns each key event into
 * hotkey decisions. Start launches the thread and waits up to five seconds for the hook. Stop
 * posts WM_QUIT; when the loop exits, it unhooks and resets all detector state. Every key goes
 * from HookProc to OnKey, which updates the modifier tracker, feeds the Ctrl+Win, double-Ctrl,
 * custom and action detectors, tracks hold-to-talk and shortcut capture, and decides whether to
 * swallow the key. Subscribers are called through Enqueue as a chain of thread-pool continuations,
 * so they run in order and never block the hook.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

/// <summary>
/// 全局快捷键:一个 WH_KEYBOARD_LL 低级键盘钩子,把每条按键喂给 Core 的判定器——
/// 听写手势(轻按 Ctrl+Win、双击 Ctrl、自定义快捷键)、组合键动作(说说 / 翻译 / 小Ni)、录新快捷键,
/// 以及按住说话的松开。
/// <para>
/// 钩子在自己的消息循环线程上;事件按发生顺序排到线程池上依次送出,钩子回调从不等订阅者
/// (回调超时 Windows 会悄悄摘掉钩子)。我们自己注入的按键(<see cref="UiaTextTarget.InjectedTag"/>)不进判定。
/// </para>
/// <para>
/// 单按 Alt / Win 当快捷键时,松开前补一对遮挡键(<see cref="KeyboardOutput.SendNeutralKey"/>),
/// 免得弹出菜单栏或开始菜单。Ctrl+Win 不在遮挡之列:它松开时系统仍可能弹开始菜单——这只能在 Windows 上
/// 验证。<see cref="LastDictateTriggerWasChord"/> 让 App 在听写开始后看前台是不是开始菜单,是就改用双击 Ctrl。
/// </para>
/// </summary>
public sealed class Win32HotkeyListener : IHotkeyListener
{
    /// <summary>双击 Ctrl 两下之间的默认最长间隔。</summary>
    private static readonly TimeSpan DefaultWindow = TimeSpan.FromMilliseconds(400);

    /// <summary>按下后按住超过这么久再松开,算按住说话:松开即结束录音。</summary>
    private static readonly TimeSpan HoldThreshold = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Standard Win32 values: the low-level keyboard hook id, the two key-down messages
    /// (WM_SYSKEYDOWN covers Alt combinations), WM_QUIT and the extended-key flag.
    /// </summary>
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const uint WmQuit = 0x0012;
    private const uint LlkhfExtended = 0x01;
    /// <summary>
    /// Generic Shift, Ctrl and Alt codes, which ToHookedKey splits into left and right using the
    /// extended flag or the scan code.
    /// </summary>
    private const uint VkShift = 0x10;
    private const uint VkControl = 0x11;
    private const uint VkMenu = 0x12;
    private const uint VkReturn = 0x0D;
    private const uint VkEscape = 0x1B;
    private const uint RightShiftScanCode = 0x36;

    /// <summary>
    /// _lifecycle serializes Start and Stop. _diagnostics guards the two fields holding
    /// DateTimeOffset, which is a struct that cannot be volatile or read atomically.
    /// </summary>
    private readonly Lock _lifecycle = new();
    private readonly Lock _diagnostics = new();

    // 以下只在钩子线程上读写。
    private readonly ModifierTracker _modifiers = new();
    /// <summary>
    /// Modifier-only shortcuts with no key. _ctrlWin backs the Ctrl+Win gesture, and _ctrlTap
    /// reports single Ctrl taps that OnKey pairs into a double tap.
    /// </summary>
    private readonly ShortcutDetector _ctrlWin = new(new KeyboardShortcut(ShortcutModifiers.Ctrl | ShortcutModifiers.Win, null));
    private readonly ShortcutDetector _ctrlTap = new(new KeyboardShortcut(ShortcutModifiers.Ctrl, null));
    /// <summary>
    /// Non-modifier virtual keys currently down, used to tell an auto-repeat down from a fresh
    /// press.
    /// </summary>
    private readonly HashSet<uint> _pressed = [];
    /// <summary>
    /// Time of the previous single Ctrl tap, waiting for a second tap within Window.
    /// </summary>
    private DateTimeOffset? _lastCtrlTap;
    private Hold? _hold;
    /// <summary>
    /// Set by MaskMenu when an Alt or Win press qualifies for masking; checked and cleared on
    /// release.
    /// </summary>
    private bool _maskArmed;
    /// <summary>
    /// Tail of the dispatch chain; each Enqueue appends a continuation to it.
    /// </summary>
    private Task _dispatch = Task.CompletedTask;

    /// <summary>
    /// Replaced as whole objects by UpdateBindings and UpdateDictateShortcuts from other threads.
    /// They are volatile so the hook thread picks up the new instance; OnKey copies _custom to a
    /// local so one key sees a single instance.
    /// </summary>
    private volatile ShortcutSetDetector _custom = new();
    private volatile ActionShortcutDetector _actions = new();
    /// <summary>
    /// Non-null while a shortcut is being recorded; cleared by FinishCapture or
    /// CancelShortcutCapture.
    /// </summary>
    private volatile CaptureRequest? _capture;
    private volatile DictateGesture _gesture;
    private volatile bool _lastDictateWasChord;

    private Thread? _thread;
    /// <summary>
    /// Stop uses this to post WM_QUIT to the hook thread.
    /// </summary>
    private uint _threadId;
    private nint _hook;
    /// <summary>
    /// Keeps the delegate reachable while the native hook holds a pointer to it; otherwise the GC
    /// could collect it.
    /// </summary>
    private LowLevelKeyboardProc? _proc;
    private volatile bool _hookInstalled;
    private volatile string? _lastError;
    private volatile string? _lastHookFailure;
    private DateTimeOffset? _lastShortcutAt;
    private (string Key, DateTimeOffset At)? _lastChordVoid;
    private int _stuckModifierRecoveries;
    private int _menuMaskCount;

    public Win32HotkeyListener(TimeSpan? window = null)
    {
        Window = window ?? DefaultWindow;
    }

    /// <summary>听写手势触发一次(开始或停止听写)。</summary>
    public event Action? DictateHotkeyPressed;

    /// <summary>组合键动作触发一次。</summary>
    public event Action<HotkeyAction>? ComboHotkeyPressed;

    /// <summary>按住说话:按下时会话都空闲、按住过 <see cref="HoldThreshold"/> 后松开了触发键。</summary>
    public event Action<HotkeyAction>? HoldFinished;

    /// <summary>按住说话期间触发键的松开丢了(锁屏、提权窗口、远程桌面),这次录音作废。</summary>
    public event Action<HotkeyAction>? HoldCancelled;

    public event Action? EscapePressed;

    public event Action? EnterPressed;

    /// <summary>按下触发键的那一刻听写与说说是否都空闲;空闲才可能是按住说话。</summary>
    public Func<bool>? HoldSessionIdle { get; set; }

    public DictateGesture Gesture
    {
        get => _gesture;
        set => _gesture = value;
    }

    /// <summary>最近一次听写是不是由 Ctrl+Win 轻按触发的(只有它可能弹出开始菜单)。</summary>
    public bool LastDictateTriggerWasChord => _lastDictateWasChord;

    /// <summary>双击 Ctrl 两下之间的最长间隔。</summary>
    public TimeSpan Window { get; }

    public bool IsHookInstalled => _hookInstalled;

    /// <summary>最近一次错误(装钩子失败、按键处理或订阅者出错);没有是 null。</summary>
    public string? LastError => _lastError;

    /// <summary>最近一次装钩子失败的原因;装上后清掉。</summary>
    public string? LastHookFailure => _lastHookFailure;

    /// <summary>最近一次任何快捷键触发的时刻。</summary>
    public DateTimeOffset? LastShortcutAt
    {
        get { using (_diagnostics.EnterScope()) return _lastShortcutAt; }
    }

    /// <summary>最近一次 Ctrl+Win 接通期间夹进来、让这次轻按作废的键,及其时刻。</summary>
    public (string Key, DateTimeOffset At)? LastChordVoid
    {
        get { using (_diagnostics.EnterScope()) return _lastChordVoid; }
    }

    /// <summary>松开事件丢了、按物理状态纠正过的修饰键次数。</summary>
    public int StuckModifierRecoveries => Volatile.Read(ref _stuckModifierRecoveries);

    /// <summary>补遮挡键的次数,与最近一次实际注入的按键数(应为 2)。</summary>
    public (int Count, int LastInjected) MenuMasks => (Volatile.Read(ref _menuMaskCount), KeyboardOutput.LastSentCount);

    /// <summary>装钩子;等钩子线程回话(装没装上看 <see cref="IsHookInstalled"/> 与 <see cref="LastHookFailure"/>)。</summary>
    public void Start()
    {
        using (_lifecycle.EnterScope())
        {
            // Already running, so Start does nothing.
            if (_thread != null)
            {
                return;
            }

            var ready = new ManualResetEventSlim();
            var thread = new Thread(() => Run(ready))
            {
                IsBackground = true,
                Name = "Zendalin keyboard hook"
            };
            thread.Start();
            // Run sets ready on both success and failure; the wait is capped at five seconds.
            ready.Wait(TimeSpan.FromSeconds(5));
            // _thread is stored only on success, so a failed Start can be retried and Stop has
            // nothing to stop.
            if (_hookInstalled)
            {
                _thread = thread;
            }
        }
    }

    /// <summary>摘钩子并结束钩子线程;判定状态全部清掉。</summary>
    public void Stop()
    {
        Thread? thread;
        using (_lifecycle.EnterScope())
        {
            // Taken and cleared under the lock, so concurrent Stop calls end the thread only once.
            thread = _thread;
            _thread = null;
        }

        if (thread == null)
        {
            return;
        }

        // WM_QUIT makes GetMessageW return 0, which ends Run's loop; its finally block then
        // unhooks and clears state on the hook thread itself.
        PostThreadMessageW(_threadId, WmQuit, 0, 0);
        thread.Join(TimeSpan.FromSeconds(2));
    }

    public void UpdateBindings(HotkeyBindings bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        // A fresh detector is swapped in rather than mutating the old one, so the hook thread
        // never sees half-updated bindings.
        _actions = new ActionShortcutDetector(bindings);
    }

    public void UpdateDictateShortcuts(IEnumerable<KeyboardShortcut> shortcuts)
    {
        ArgumentNullException.ThrowIfNull(shortcuts);
        _custom = new ShortcutSetDetector(shortcuts);
    }

    /// <summary>
    /// 录下一个新快捷键:期间不触发任何动作,普通键不传给前台程序。录到时回调那条快捷键,
    /// 没按修饰键时按 Esc 回调 null。
    /// </summary>
    public void BeginShortcutCapture(Action<KeyboardShortcut?> onCaptured)
    {
        ArgumentNullException.ThrowIfNull(onCaptured);
        _capture = new CaptureRequest(new ShortcutCapture(), onCaptured);
    }

    /// <summary>放弃正在录的快捷键,不回调。</summary>
    public void CancelShortcutCapture()
    {
        _capture = null;
    }

    private void Run(ManualResetEventSlim ready)
    {
        // Recorded first so Stop can address this thread.
        _threadId = GetCurrentThreadId();
        // 先建好线程消息队列,Stop 投递的 WM_QUIT 才不会落空。
        PeekMessageW(out _, 0, 0, 0, 0);
        // Stored in a field before handing it to native code so the delegate outlives the call.
        _proc = HookProc;
        // Module handle plus thread id 0 installs a global low-level hook; its callbacks are
        // delivered on this thread while it pumps messages.
        var hook = SetWindowsHookExW(WhKeyboardLl, _proc, GetModuleHandleW(null), 0);
        // On failure the reason is recorded and ready is set so Start stops waiting; the thread
        // then ends without a loop.
        if (hook == 0)
        {
            var failure = "装键盘钩子失败:" + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            _lastHookFailure = failure;
            _lastError = failure;
            ready.Set();
            return;
        }

        _hook = hook;
        _hookInstalled = true;
        _lastHookFailure = null;
        ready.Set();
        try
        {
            // Pumping messages is what lets Windows deliver hook callbacks. The loop ends on
            // WM_QUIT (0) or an error (-1).
            while (GetMessageW(out _, 0, 0, 0) > 0)
            {
            }
        }
        finally
        {
            UnhookWindowsHookEx(hook);
            _hook = 0;
            _hookInstalled = false;
            // Resets detector state on the hook thread, which owns those fields.
            ForgetAll();
        }
    }

    private nint HookProc(int code, nint wParam, nint lParam)
    {
        // Negative codes are passed straight on unprocessed, as the hook contract requires.
        if (code >= 0)
        {
            try
            {
                var info = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
                // Keys tagged in ExtraInfo as our own injections skip OnKey and pass through.
                if (info.ExtraInfo != UiaTextTarget.InjectedTag
                    && OnKey(info, wParam is WmKeyDown or WmSysKeyDown))
                {
                    // A nonzero return swallows the key, so the foreground program never sees it.
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Errors are recorded and never thrown back into the native callback; the key is
                // then passed on.
                _lastError = "按键处理出错 " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>处理一条按键;返回 true 表示这一下不传给前台程序。</summary>
    private bool OnKey(KbdLlHookStruct info, bool isDown)
    {
        var now = DateTimeOffset.UtcNow;
        var vk = info.VirtualKey;
        var key = ToHookedKey(info);
        // Only non-modifier keys get a name, and only the ones KeyName knows.
        var name = key == HookedKey.Other ? KeyName(vk) : null;
        var e = new KeyEvent(key, isDown, now, null, name);
        var capture = _capture;
        var repeat = false;
        // A down for a key already in _pressed is an auto-repeat; Escape and Enter use this to
        // fire once per press.
        if (key == HookedKey.Other && isDown)
        {
            repeat = !_pressed.Add(vk);
        }
        else if (key == HookedKey.Other)
        {
            _pressed.Remove(vk);
        }

        if (isDown)
        {
            // Runs before the detectors are fed, so a modifier whose release was lost does not
            // make this press look like part of a combo.
            RecoverLostReleases(key, vk, now);
        }

        if (HookedKeys.IsModifier(key))
        {
            // Called before _modifiers.Observe, so MaskMenu sees the held set as it was before
            // this event.
            MaskMenu(key, isDown, capture != null);
        }

        _modifiers.Observe(e);

        // Every detector sees every event, even during capture, so their state stays consistent
        // when capture ends.
        var chord = _ctrlWin.Feed(e);
        var tap = _ctrlTap.Feed(e);
        var custom = _custom;
        var customFired = custom.Feed(e);
        var action = _actions.Feed(e, out var actionSwallow);
        var doubleTap = false;
        // If the previous tap is within Window, this is a double tap and the pair is used up;
        // otherwise this tap becomes the first. Example with the 400 ms default: taps at 0 and 350
        // ms make a double tap, and a third tap at 500 ms starts a new pair.
        if (tap)
        {
            doubleTap = _lastCtrlTap is { } first && now - first <= Window;
            _lastCtrlTap = doubleTap ? null : now;
        }
        else if (isDown && key is not (HookedKey.LeftCtrl or HookedKey.RightCtrl))
        {
            _lastCtrlTap = null;
        }

        // Releasing the hold trigger ends the hold. HoldFinished fires only if the hold started
        // idle and lasted at least HoldThreshold, e.g. pressed at 0 and released at 450 ms.
        if (!isDown && _hold is { } hold && hold.VirtualKey == vk)
        {
            _hold = null;
            if (hold.Idle && now - hold.At >= HoldThreshold)
            {
                Post(HoldFinished, hold.Action);
            }
        }

        // While capturing, nothing fires and only non-modifier key downs are swallowed; releases
        // and modifiers pass through. The capture is told whether this key is Escape.
        if (capture != null)
        {
            var outcome = capture.Capture.Feed(e, vk == VkEscape);
            if (outcome != ShortcutCapture.Outcome.Pending)
            {
                FinishCapture(capture, outcome == ShortcutCapture.Outcome.Captured ? capture.Capture.Result : null);
            }

            return key == HookedKey.Other && isDown;
        }

        var gesture = _gesture;
        // In Ctrl+Win mode, a normal key that is not an action, pressed while both Ctrl and Win
        // are held, is recorded for diagnostics as the key that voided the tap.
        if (isDown && key == HookedKey.Other && action is null && gesture == DictateGesture.CtrlWin
            && _modifiers.Held.Any(k => HookedKeys.ModifierOf(k) == ShortcutModifiers.Ctrl)
            && _modifiers.Held.Any(k => HookedKeys.ModifierOf(k) == ShortcutModifiers.Win))
        {
            using (_diagnostics.EnterScope())
            {
                _lastChordVoid = (name ?? ((System.Windows.Forms.Keys)vk).ToString(), now);
            }
        }

        // In Ctrl+Win mode a double Ctrl tap also dictates; Custom mode ignores both built-in
        // gestures.
        var dictate = gesture switch
        {
            DictateGesture.CtrlWin => chord || doubleTap,
            DictateGesture.DoubleTapCtrl => doubleTap,
            DictateGesture.Custom => customFired,
            _ => false,
        };
        // Action triggers can be swallowed in any mode; the custom dictate shortcut is swallowed
        // only in Custom mode.
        var swallow = actionSwallow || (gesture == DictateGesture.Custom && custom.SwallowsTrigger);
        if (dictate)
        {
            // Only a chord trigger can open the Start menu, so a double tap in Ctrl+Win mode
            // leaves this false.
            _lastDictateWasChord = gesture == DictateGesture.CtrlWin && chord;
            NoteShortcut(now);
            // Both dictation and actions may start a hold; BeginHold ignores modifier-only
            // triggers.
            BeginHold(HotkeyAction.Dictate, key, vk, now);
            Post(DictateHotkeyPressed);
        }

        if (action is { } fired)
        {
            NoteShortcut(now);
            BeginHold(fired, key, vk, now);
            Post(ComboHotkeyPressed, fired);
        }

        // Fires even when the key was also a shortcut trigger, but never for auto-repeats.
        if (isDown && !repeat && vk == VkEscape)
        {
            Post(EscapePressed);
        }

        if (isDown && !repeat && vk == VkReturn)
        {
            Post(EnterPressed);
        }

        return swallow;
    }

    /// <summary>
    /// 单按 Alt / Win 的快捷键(或正在录快捷键)按下时记一笔;松开时按着的正好只有 Alt 或只有 Win,就补一对遮挡键。
    /// </summary>
    private void MaskMenu(HookedKey key, bool isDown, bool capturing)
    {
        // On press, masking is armed if MenuMaskRules says this press could trigger an active
        // shortcut; custom dictate shortcuts count only in Custom mode.
        if (isDown)
        {
            var alreadyHeld = _modifiers.IsDown(key);
            var otherHeld = _modifiers.Held.Any(k => k != key);
            IEnumerable<KeyboardShortcut> active = _gesture == DictateGesture.Custom
                ? _actions.Shortcuts.Concat(_custom.Shortcuts)
                : _actions.Shortcuts;
            if (MenuMaskRules.ShouldMaskOnPress(key, alreadyHeld, otherHeld, active, capturing))
            {
                _maskArmed = true;
            }

            return;
        }

        // On release, the neutral key pair is sent only if masking is armed and the held set,
        // which still includes the key being released, qualifies.
        if (_maskArmed && MenuMaskRules.ShouldMaskOnRelease(_modifiers.Held))
        {
            KeyboardOutput.SendNeutralKey();
            Interlocked.Increment(ref _menuMaskCount);
        }

        // Masking is disarmed once the last held modifier goes up, so the next press decides
        // afresh.
        if (_modifiers.Held.All(k => k == key))
        {
            _maskArmed = false;
        }
    }

    /// <summary>
    /// 弹起事件可能丢失(锁屏、提权窗口、远程桌面):按下已久、物理上已松开的修饰键从各判定器里去掉;
    /// 按住说话的触发键同样处理,这次按住作废。
    /// </summary>
    private void RecoverLostReleases(HookedKey current, uint vk, DateTimeOffset now)
    {
        // The tracker is given a physical-state check; each long-held modifier it reports that is
        // no longer physically down is forgotten by every detector.
        foreach (var stale in _modifiers.Stale(current, now, k => IsPhysicallyDown(VirtualKeyOf(k))))
        {
            Forget(stale);
            Interlocked.Increment(ref _stuckModifierRecoveries);
        }

        // The hold trigger is only checked when a different key is pressed, at least StaleAfter
        // after the hold began, and only if it is physically up. As with HoldFinished, the cancel
        // is announced only if the hold started idle.
        if (_hold is { } hold && hold.VirtualKey != vk
            && now - hold.At >= ModifierTracker.StaleAfter && !IsPhysicallyDown(hold.VirtualKey))
        {
            _hold = null;
            _pressed.Remove(hold.VirtualKey);
            Interlocked.Increment(ref _stuckModifierRecoveries);
            if (hold.Idle)
            {
                Post(HoldCancelled, hold.Action);
            }
        }
    }

    /// <summary>
    /// Every detector forgets the key, so none still treats it as held.
    /// </summary>
    private void Forget(HookedKey key)
    {
        _modifiers.Forget(key);
        _ctrlWin.Forget(key);
        _ctrlTap.Forget(key);
        _custom.Forget(key);
        _actions.Forget(key);
    }

    private void ForgetAll()
    {
        foreach (var key in HookedKeys.AllModifiers)
        {
            Forget(key);
        }

        _pressed.Clear();
        _hold = null;
        _lastCtrlTap = null;
        _maskArmed = false;
    }

    /// <summary>触发键是普通键时记下按住的开始;修饰键快捷键在松开时才触发,没有按住一说。</summary>
    private void BeginHold(HotkeyAction action, HookedKey key, uint vk, DateTimeOffset now)
    {
        // Modifier-triggered shortcuts fire on release, so there is nothing left to hold.
        if (key != HookedKey.Other)
        {
            return;
        }

        bool idle;
        try
        {
            // With no callback the session counts as idle; a throwing callback counts as busy, so
            // the release is not treated as hold-to-talk.
            idle = HoldSessionIdle?.Invoke() ?? true;
        }
        catch (Exception)
        {
            idle = false;
        }

        _hold = new Hold(action, vk, now, idle);
    }

    private void FinishCapture(CaptureRequest capture, KeyboardShortcut? result)
    {
        // Only the call that swaps out the current request runs the callback, so a cancel or newer
        // capture wins and the callback fires at most once.
        if (Interlocked.CompareExchange(ref _capture, null, capture) == capture)
        {
            var onCaptured = capture.OnCaptured;
            // Delivered through the dispatch chain, not on the hook thread.
            Enqueue(() => onCaptured(result));
        }
    }

    private void NoteShortcut(DateTimeOffset now)
    {
        using (_diagnostics.EnterScope())
        {
            _lastShortcutAt = now;
        }
    }

    private void Post(Action? handler)
    {
        if (handler != null)
        {
            Enqueue(handler);
        }
    }

    private void Post(Action<HotkeyAction>? handler, HotkeyAction action)
    {
        if (handler != null)
        {
            Enqueue(() => handler(action));
        }
    }

    /// <summary>排到线程池上,按入队顺序一个接一个送出。</summary>
    private void Enqueue(Action action)
    {
        // Called only from the hook thread, so _dispatch needs no lock. Each action continues the
        // previous task, so handlers run one at a time in enqueue order, and exceptions are
        // recorded in LastError.
        _dispatch = _dispatch.ContinueWith(_ =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _lastError = "快捷键订阅者出错 " + ex.GetType().Name + ": " + ex.Message;
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down now, whatever the hook did or did not
    /// see.
    /// </summary>
    private static bool IsPhysicallyDown(uint vk) => (UiaTextTarget.GetAsyncKeyState((int)vk) & 0x8000) != 0;

    /// <summary>
    /// Side-specific codes map directly. Generic Ctrl and Alt use the extended flag (set for the
    /// right key), and generic Shift uses the scan code to pick the side.
    /// </summary>
    private static HookedKey ToHookedKey(KbdLlHookStruct info) => info.VirtualKey switch
    {
        0xA2 => HookedKey.LeftCtrl,
        0xA3 => HookedKey.RightCtrl,
        0xA4 => HookedKey.LeftAlt,
        0xA5 => HookedKey.RightAlt,
        0xA0 => HookedKey.LeftShift,
        0xA1 => HookedKey.RightShift,
        0x5B => HookedKey.LeftWin,
        0x5C => HookedKey.RightWin,
        VkControl => (info.Flags & LlkhfExtended) != 0 ? HookedKey.RightCtrl : HookedKey.LeftCtrl,
        VkMenu => (info.Flags & LlkhfExtended) != 0 ? HookedKey.RightAlt : HookedKey.LeftAlt,
        VkShift => info.ScanCode == RightShiftScanCode ? HookedKey.RightShift : HookedKey.LeftShift,
        _ => HookedKey.Other,
    };

    /// <summary>
    /// Inverse of the side-specific codes in ToHookedKey, used for GetAsyncKeyState checks; Other
    /// maps to 0.
    /// </summary>
    private static uint VirtualKeyOf(HookedKey key) => key switch
    {
        HookedKey.LeftCtrl => 0xA2,
        HookedKey.RightCtrl => 0xA3,
        HookedKey.LeftAlt => 0xA4,
        HookedKey.RightAlt => 0xA5,
        HookedKey.LeftShift => 0xA0,
        HookedKey.RightShift => 0xA1,
        HookedKey.LeftWin => 0x5B,
        HookedKey.RightWin => 0x5C,
        _ => 0,
    };

    /// <summary>快捷键能用的普通键(<see cref="KeyboardShortcut.SupportedKeys"/>)的键名;别的键是 null。</summary>
    private static string? KeyName(uint vk) => vk switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        0x20 => "Space",
        _ => null,
    };

    private sealed record CaptureRequest(ShortcutCapture Capture, Action<KeyboardShortcut?> OnCaptured);

    /// <summary>
    /// Idle records whether the sessions were idle at press time and gates both HoldFinished and
    /// HoldCancelled.
    /// </summary>
    private sealed record Hold(HotkeyAction Action, uint VirtualKey, DateTimeOffset At, bool Idle);

    private delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    /// <summary>
    /// Same layout as KBDLLHOOKSTRUCT, so PtrToStructure can read it from lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>
    /// Same layout as MSG; the loop never reads its contents, only GetMessageW's return value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Window;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, LowLevelKeyboardProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out Msg msg, nint window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool PeekMessageW(out Msg msg, nint window, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessageW(uint threadId, uint message, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? moduleName);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
