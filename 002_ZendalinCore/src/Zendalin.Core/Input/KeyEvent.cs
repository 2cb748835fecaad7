namespace Zendalin.Core.Input;

/// <summary>
/// 输入层送来的一条按键事件：哪把键、按下还是弹起、发生时刻，以及可选的字符（<see cref="Character"/>）
/// 与键名（<see cref="KeyName"/>）。
/// </summary>
public sealed record KeyEvent(HookedKey Key, bool IsDown, DateTimeOffset At, char? Character = null, string? KeyName = null);
