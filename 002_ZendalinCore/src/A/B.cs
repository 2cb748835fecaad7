#pragma warning disable
namespace A
{
    internal static partial class E
    {
        internal static System.Collections.Generic.Dictionary<string, string> Japanese
        {
            get
            {
                return hJ ??= b();
            }
        }
    }
}
