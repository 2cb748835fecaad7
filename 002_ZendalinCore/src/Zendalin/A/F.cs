using System.Collections.Generic;

namespace A
{
    internal static partial class E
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
