using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable
namespace Zendalin.Core.I18n
{
    internal static partial class StringTables
    {
        #region E
        /// <summary>
        /// The first read calls C and keeps its result in hj; later reads return that stored
        /// dictionary without calling C again, unless C returned null.
        /// </summary>
        internal static Dictionary<string, string> Korean => hj ?? (hj = C());
        #endregion
    }
}
#nullable disable

namespace Zendalin.Core.I18n
{
	internal static partial class StringTables
	{
		internal static Dictionary<string, string> Korean
		{
			get
			{
				// Same lazy caching, but the result is kept in hX instead of hj.
				return hX ?? (hX = C());
			}
		}
	}
}
