using System.Collections.Generic;
using System.Text.Json;

namespace A
{
    internal static partial class E
    {
        internal static Dictionary<string, string> English
        {
            get
            {
                if(hi == null)
                    hi = B();
                return hi;
            }
        }
    }
}
