using Zendalin.Core.I18n;
using Zendalin.Core.Input;

namespace Zendalin.App;

/// <summary>Ctrl+Win 弹出了开始菜单时，听写手势自动改用「双击 Ctrl」。</summary>
internal static class DictateGestureAutoSwitch
{
    public static string SwitchedMessage => L.T("Ctrl+Win 弹出了开始菜单，已自动改用「双击 Ctrl」");

    /// <summary>
    /// Only Ctrl+Win is switched. Other gestures are kept even when the Start menu opened.
    /// </summary>
    public static bool ShouldSwitch(DictateGesture gesture, bool openedStartMenu)
        => openedStartMenu && gesture == DictateGesture.CtrlWin;
}
