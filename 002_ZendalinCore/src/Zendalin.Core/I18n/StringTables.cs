/*
 * Holds per-language string tables keyed by source text, each built or fetched on first read and
 * cached in a static field so later reads return the same dictionary. GetDictionary picks a table
 * from an AppLanguage value.
 */
#nullable disable
using Zendalin.Core.Localization;
using System.Collections.Generic;

namespace Zendalin.Core.I18n
{
    internal static partial class StringTables
    {
        internal const string DefaultLanguageCode = "en";

        private static Dictionary<string, string> simplifiedChinese;

        private static Dictionary<string, string> traditionalChinese;

        private static Dictionary<string, string> english;

        private static Dictionary<string, string> japanese;

        private static Dictionary<string, string> korean;

        private static Dictionary<string, string> vietnamese;

        /// <summary>
        /// Built once by BuildEnglish on first access; the ??= skips the build while the field is
        /// non-null.
        /// </summary>
        internal static Dictionary<string, string> English => english ??= BuildEnglish();

        internal static Dictionary<string, string> Japanese { get; }

        internal static Dictionary<string, string> Korean { get; }

        internal static Dictionary<string, string> Vietnamese => vietnamese ??= AppStrings.viVN();

        internal static Dictionary<string, string> GetDictionary(AppLanguage language)
        {
            // Any value not listed here, including the default, yields null, so callers must
            // handle a missing table.
            return language switch
            {
                AppLanguage.TraditionalChinese => TraditionalChinese,
                AppLanguage.English => English,
                AppLanguage.Japanese => Japanese,
                AppLanguage.Korean => Korean,
                AppLanguage.Vietnamese => Vietnamese,
                _ => null,
            };
        }

        internal static Dictionary<string, string> SimplifiedChinese
        {
            get
            {
                if (simplifiedChinese != null)
                {
                    return simplifiedChinese;
                }
                // The assignment's value is returned, so the first caller gets the cached
                // instance.
                return simplifiedChinese = CreateSimplifiedChinese();
            }
        }

        private static Dictionary<string, string> CreateSimplifiedChinese()
        {
            // Ordinal comparison matches keys exactly. Each key is the display text, then "@@" and
            // a label; the value is the part before "@@", e.g. "按 {0}@@句中" gives "按 {0}".
            return new Dictionary<string, string>(4, System.StringComparer.Ordinal)
            {
                ["关闭@@开关"] = "关闭",
                ["升级@@应用更新"] = "升级",
                ["按 {0}@@句中"] = "按 {0}",
                ["通知@@公告类型"] = "通知"
            };
        }

        internal static Dictionary<string, string> TraditionalChinese
        {
            get
            {
                if (traditionalChinese != null)
                {
                    return traditionalChinese;
                }
                // Cached from I18nTable.Hant, so later reads skip that lookup.
                return traditionalChinese = I18nTable.Hant;
            }
        }
    }
}
