/*
 * Names the hotkey actions, with None as the default value 0.
 */
namespace Zendalin.Core.Input;

public enum HotkeyAction
{
    None,
    Dictate,
    Ask,
    Translate,
    VoiceDialog,
}
