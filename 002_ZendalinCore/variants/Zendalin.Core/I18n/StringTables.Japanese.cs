using System.Collections.Generic;

#pragma warning disable
namespace Zendalin.Core.I18n
{
    internal static partial class StringTables
    {
        internal static System.Collections.Generic.Dictionary<string, string> Japanese
        {
            get
            {
                // The first read builds the dictionary and stores it. Every later read returns
                // that same instance.
                return hJ ??= b();
            }
        }
    }
}

namespace Zendalin.Core.I18n
{
    internal static partial class StringTables
    {
        internal static Dictionary<string, string> Japanese
        {
            get
            {
                return hw ?? (hw = b());
            }
        }
    }
}
