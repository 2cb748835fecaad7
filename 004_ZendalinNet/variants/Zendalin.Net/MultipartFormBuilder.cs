/*
 * Builds a multipart/form-data body in memory, with parts in call order. Each Add call writes "--"
 * and the boundary, the part headers, a blank line, the content and a trailing CRLF. Build then
 * appends the closing boundary line. Header lines are ASCII-encoded, while text and JSON values
 * are UTF-8. The same boundary must appear in the ContentType sent with the body.
 */
using System.Text;

namespace Zendalin.Net;

/// <summary>
/// Minimal multipart/form-data builder for POST /v1/dictate:
/// text parts (context, duration_ms) and a binary "audio" part. Hand-rolled
/// so the exact server contract — use <see cref="ContentType"/> verbatim —
/// is independent of HttpClient internals.
/// </summary>
public sealed class MultipartFormBuilder
{
  readonly string _boundary;
  readonly MemoryStream _body = new();

  public MultipartFormBuilder(string? boundary = null)
  {
    // When no boundary is given, 32 hex digits from a new GUID make it unlikely to appear inside
    // part content.
    _boundary = boundary ?? $"Boundary-{Guid.NewGuid():N}";
  }

  public string Boundary => _boundary;

  public string ContentType => "multipart/form-data; boundary=" + Boundary;

  public void AddText(string name, string value)
  {
    Append($"--{Boundary}\r\nContent-Disposition: form-data; name=\"{name}\"\r\n\r\n");
    AppendUtf8(value);
    Append("\r\n");
  }

  public void AddJson(string name, string json)
  {
    Append($"--{Boundary}\r\nContent-Disposition: form-data; name=\"{name}\"\r\nContent-Type: application/json\r\n\r\n");
    AppendUtf8(json);
    Append("\r\n");
  }

  public void AddFile(string name, string fileName, string contentType, byte[] bytes)
  {
    Append($"--{Boundary}\r\nContent-Disposition: form-data; name=\"{name}\"; filename=\"{fileName}\"\r\nContent-Type: {contentType}\r\n\r\n");
    // File bytes go in unchanged, with no text encoding.
    _body.Write(bytes, 0, bytes.Length);
    Append("\r\n");
  }

  public byte[] Build()
  {
    // Build leaves the body untouched, so calling it again returns the same bytes.
    byte[] closing = Encoding.ASCII.GetBytes("--" + Boundary + "--\r\n");
    byte[] combined = new byte[_body.Length + closing.Length];
    _body.ToArray().CopyTo(combined, 0);
    closing.CopyTo(combined, (int)_body.Length);
    return combined;
  }

  void Append(string text)
  {
    // Encoding.ASCII turns any non-ASCII character in a name or file name into '?'.
    byte[] bytes = Encoding.ASCII.GetBytes(text);
    _body.Write(bytes, 0, bytes.Length);
  }

  void AppendUtf8(string text)
  {
    byte[] bytes = Encoding.UTF8.GetBytes(text);
    _body.Write(bytes, 0, bytes.Length);
  }
}
