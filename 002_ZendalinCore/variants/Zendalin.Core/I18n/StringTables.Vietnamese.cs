using System.Collections.Generic;

namespace Zendalin.Core.I18n
{
    internal static partial class StringTables
    {
        internal static Dictionary<string, string> Vietnamese
        {
            get
            {
                // Cached after the first read. Later reads skip building and return the same
                // dictionary.
                return hK ??= c();
            }
        }
    }
}

namespace Zendalin.Core.I18n
{
    internal static partial class StringTables
    {
        internal static Dictionary<string, string> Vietnamese => hx ?? (hx = c());
    }
}
