using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
#nullable enable
namespace A
{
    internal static partial class E
    {
        #region E
        internal static Dictionary<string, string> Korean => hj ?? (hj = C());
        #endregion
    }
}
#nullable disable
