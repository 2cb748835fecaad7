/*
 * Names six interface languages; SimplifiedChinese, as value 0, is the default.
 */
namespace Zendalin.Core.I18n;

public enum AppLanguage
{
    SimplifiedChinese,
    TraditionalChinese,
    English,
    Japanese,
    Korean,
    Vietnamese,
}
