/*
 * Builds a multipart/form-data body in memory. Each Add call appends one part: a boundary
 * delimiter line, ASCII headers, a blank line, the content, and CRLF. Parts appear in the order of
 * the calls. Build appends the closing delimiter without altering the buffered parts. The request
 * must send ContentType so that its boundary matches the body.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Zendalin.Net;

/// <summary>
/// multipart/form-data 组装器。文本字段用 UTF-8，附件字节原样拼入。
/// </summary>
public sealed class MultipartFormBuilder
{
    private readonly string _boundary;
    private readonly MemoryStream _body = new();

    public MultipartFormBuilder(string? boundary = null)
    {
        // With the N format this gives "Boundary-" plus 32 hex digits, 41 characters in all.
        _boundary = boundary ?? $"Boundary-{Guid.NewGuid():N}";
    }

    public string Boundary => _boundary;

    public string ContentType => "multipart/form-data; boundary=" + Boundary;

    public void AddText(string name, string value)
    {
        // Header text goes through ASCII encoding; only the value itself is encoded as UTF-8.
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
        // File bytes are copied as given, with no encoding or escaping.
        _body.Write(bytes, 0, bytes.Length);
        Append("\r\n");
    }

    public byte[] Build()
    {
        var end = Encoding.ASCII.GetBytes("--" + Boundary + "--\r\n");
        // With a 41-character boundary the closing line is 47 bytes, so a 100-byte body yields 147
        // bytes.
        var result = new byte[_body.Length + end.Length];
        _body.ToArray().CopyTo(result, 0);
        end.CopyTo(result, (int)_body.Length);
        return result;
    }

    private void Append(string s)
    {
        var bytes = Encoding.ASCII.GetBytes(s);
        _body.Write(bytes, 0, bytes.Length);
    }

    private void AppendUtf8(string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        _body.Write(bytes, 0, bytes.Length);
    }
}
