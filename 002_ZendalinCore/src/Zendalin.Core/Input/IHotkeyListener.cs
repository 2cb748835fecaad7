/*
 * Two events: a payload-free dictate press and a combo press carrying its HotkeyAction.
 */
namespace Zendalin.Core.Input;

/// <summary>全局快捷键的来源:听写键、Ctrl+Win+字母等组合键按下时通知会话。</summary>
public interface IHotkeyListener
{
    event Action? DictateHotkeyPressed;

    event Action<HotkeyAction>? ComboHotkeyPressed;
}
