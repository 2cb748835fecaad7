/*
 * Picks the status text shown after deleting a memory, skill or soul or toggling a skill. A true
 * flag gives the shared success text. A false flag gives a per-kind text saying the item is gone
 * on the server and the list was refreshed.
 */
using Zendalin.Core.I18n;

namespace Zendalin.Core.Pages;

/// <summary>状态/删除 outcome 文案(删除、启用/停用、刷新到位等行为)。</summary>
public static class PageStatus
{
    public static string DeletedText => L.T("已删除。");
    public static string EnabledText => L.T("已启用。");
    public static string DisabledText => L.T("已停用。");
    private static string SkillGoneText => L.T("这条技能在服务端已经不存在了，列表已刷新。");

    public static string ForMemoryDelete(bool deleted) =>
        DeletedOr(deleted, L.T("这条记忆在服务端已经不存在了，列表已刷新。"));
    public static string ForSkillDelete(bool deleted) =>
        DeletedOr(deleted, SkillGoneText);
    public static string ForSoulDelete(bool deleted) =>
        DeletedOr(deleted, L.T("这条灵魂在服务端已经不存在了，列表已刷新。"));
    /// <summary>
    /// When ok is false, enabled is ignored and the skill-gone text is returned, the same as a
    /// failed skill delete.
    /// </summary>
    public static string ForSkillEnabled(bool ok, bool enabled)
    {
        if (!ok) return DeletedOr(false, SkillGoneText);
        return enabled ? EnabledText : DisabledText;
    }

    private static string DeletedOr(bool deleted, string goneText) => deleted ? DeletedText : goneText;
}
