/*
 * Recognizes Ctrl+Win+character hotkeys. HotkeyCombo ties a character to that combination, and
 * HotkeyComboDetector follows left and right Ctrl and Win from the same hook events. On a
 * character key-down, the detector returns the first configured action whose combo matches. Forget
 * drops a modifier whose release was lost.
 */
namespace Zendalin.Core.Input;

/// <summary>一个 <c>Ctrl+Win+&lt;key&gt;</c> 组合的快捷键；比较时字母大小写无关。</summary>
public sealed record HotkeyCombo(char Key)
{
    public static IReadOnlyDictionary<HotkeyAction, HotkeyCombo> Defaults { get; } =
        new Dictionary<HotkeyAction, HotkeyCombo>
        {
            [HotkeyAction.Ask] = new('A'),
            [HotkeyAction.Translate] = new('T'),
            [HotkeyAction.VoiceDialog] = new('N'),
        };

    public string DisplayText => $"Ctrl+Win+{char.ToUpperInvariant(Key)}";

    public bool Matches(char character, bool ctrlDown, bool winDown) =>
        ctrlDown && winDown && char.ToUpperInvariant(character) == char.ToUpperInvariant(Key);
}

/// <summary>判定 <c>Ctrl+Win+&lt;key&gt;</c> 全局热键：自己跟踪左右 Ctrl/Win 的按下状态（左右都算），
/// 字符键按下时 Ctrl 与 Win 都按着、字符又对得上就触发；同一个键按住期间只算第一下。</summary>
public sealed class HotkeyComboDetector
{
    private readonly IReadOnlyDictionary<HotkeyAction, HotkeyCombo> _combos;
    private bool _leftCtrl, _rightCtrl, _leftWin, _rightWin;
    // 按住期间已处理过的字符：自动重复的按下只算第一下。
    private readonly HashSet<char> _firedWhileHeld = [];

    public HotkeyComboDetector(IReadOnlyDictionary<HotkeyAction, HotkeyCombo>? combos = null)
        => _combos = combos ?? HotkeyCombo.Defaults;

    private bool CtrlDown => _leftCtrl || _rightCtrl;
    private bool WinDown => _leftWin || _rightWin;

    /// <summary>某把键被放掉（hook 关停/丢了松开事件）：不补 KeyUp，直接把对应的 Ctrl/Win 状态清掉——
    /// 否则丢了的那把 Ctrl 还以为按着，下一下普通的 Win 组合就成了误触。</summary>
    public void Forget(HookedKey key) { switch (key) { case HookedKey.LeftCtrl: _leftCtrl = false; break; case HookedKey.RightCtrl: _rightCtrl = false; break; case HookedKey.LeftWin: _leftWin = false; break; case HookedKey.RightWin: _rightWin = false; break; } }

    public HotkeyAction? Feed(KeyEvent e)
    {
        switch (e.Key)
        {
            // Each side is tracked separately, so releasing one Ctrl while the other is still held
            // keeps CtrlDown true.
            case HookedKey.LeftCtrl: _leftCtrl = e.IsDown; return null;
            case HookedKey.RightCtrl: _rightCtrl = e.IsDown; return null;
            case HookedKey.LeftWin: _leftWin = e.IsDown; return null;
            case HookedKey.RightWin: _rightWin = e.IsDown; return null;
        }
        // Events without a character are ignored, and the character is uppercased so "a" and "A"
        // share one held entry.
        if (e.Character is not { } ch) return null;
        var u = char.ToUpperInvariant(ch);
        if (!e.IsDown) { _firedWhileHeld.Remove(u); return null; }
        // 接连的自动重按只算第一下
        if (!_firedWhileHeld.Add(u)) return null;
        foreach (var (action, combo) in _combos)
            if (combo.Matches(ch, CtrlDown, WinDown))
                return action;
        return null;
    }
}
