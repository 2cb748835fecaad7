using System.Collections.Generic;

namespace A
{
    internal static partial class E
    {
        internal static Dictionary<string, string> Vietnamese => hx ?? (hx = c());
    }
}
