/*
 * Immutable records for announcement pages with optional images, link buttons, a keyboard prompt
 * with a show limit, and per-announcement server tracking state, each property bound to a
 * camelCase JSON name for System.Text.Json.
 */
using System;
using System.Text.Json.Serialization;

namespace Zendalin.Core.Announcements;

/// <summary>
/// For example, Width 1200 and Height 600 give 2.0, while a null, zero or negative dimension uses
/// the fallback.
/// </summary>
public sealed record AnnouncementImage(
	[property: JsonPropertyName("url")] string Url,
	[property: JsonPropertyName("sha256")] string Sha256,
	[property: JsonPropertyName("width")] int? Width,
	[property: JsonPropertyName("height")] int? Height)
{
	/// <summary>이미지 표시 비율 (기본 8:5 = 1.6)</summary>
	public double DisplayAspectRatio => Width is > 0 && Height is > 0
		? (double)Width.Value / Height.Value
		: 1.6;
}

/// <summary>
/// Image is nullable, so a page may carry only title and body.
/// </summary>
public sealed record AnnouncementPage(
	[property: JsonPropertyName("image")] AnnouncementImage? Image,
	[property: JsonPropertyName("title")] string Title,
	[property: JsonPropertyName("body")] string Body);

public sealed record AnnouncementButton(
	[property: JsonPropertyName("label")] string Label,
	[property: JsonPropertyName("url")] string Url);

public sealed record AnnouncementKeyboard(
	[property: JsonPropertyName("text")] string Text,
	[property: JsonPropertyName("maxShows")] int MaxShows);

/// <summary>공지+키보드 서버 상태</summary>
public sealed record AnnouncementServerState(
	[property: JsonPropertyName("shownCount")] int ShownCount,
	[property: JsonPropertyName("lastShownAt")] DateTimeOffset? LastShownAt,
	[property: JsonPropertyName("readAt")] DateTimeOffset? ReadAt,
	[property: JsonPropertyName("doneAt")] DateTimeOffset? DoneAt,
	[property: JsonPropertyName("keyboardShownCount")] int KeyboardShownCount,
	[property: JsonPropertyName("lastKeyboardShownAt")] DateTimeOffset? LastKeyboardShownAt)
{
	/// <summary>
	/// Both counts are zero and every timestamp is null.
	/// </summary>
	public static AnnouncementServerState Empty { get; } = new(0, null, null, null, 0, null);
}
