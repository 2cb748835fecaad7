using System.Text.Json;
using System.Text.Json.Serialization;
using Zendalin.Core;

namespace Zendalin.Platform;

/// <summary>登录凭证加密前的明文:UTF-8 JSON。</summary>
internal static class SessionTokenCodec
{
	private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
	{
		Converters = { new JsonStringEnumConverter() }
	};

	public static byte[] Encode(StoredToken token)
	{
		return JsonSerializer.SerializeToUtf8Bytes(token, Options);
	}

	/// <summary>读不懂(格式坏了、没有 token)时返回 null。</summary>
	public static StoredToken? Decode(byte[] bytes)
	{
		try
		{
			StoredToken? token = JsonSerializer.Deserialize<StoredToken>(bytes, Options);
			return string.IsNullOrEmpty(token?.Token) ? null : token;
		}
		catch (JsonException)
		{
			return null;
		}
	}
}
