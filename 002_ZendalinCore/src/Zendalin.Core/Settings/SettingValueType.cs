/*
 * Names four setting value types, with Bool as the default.
 */
namespace Zendalin.Core.Settings;

public enum SettingValueType
{
    Bool,
    Int,
    Enum,
    StringList,
}
