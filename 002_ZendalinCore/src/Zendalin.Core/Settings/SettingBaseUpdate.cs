/*
 * Names three ways to treat a setting's base value, with Keep as the default.
 */
namespace Zendalin.Core.Settings;

public enum SettingBaseUpdate
{
    Keep,
    Record,
    AfterPush,
}
