using Zendalin.Core.Audio;
using Zendalin.Core.Dictate;

namespace Zendalin.Net;

/// <summary>
/// Builds the multipart body of POST /v1/dictate: "context" JSON
/// → optional "stream"/"duration_ms" → "audio" WAV.
/// Non-streaming emits no "stream" part.
/// </summary>
public static class DictateRequestBuilder
{
  public static (byte[] Body, string ContentType) Build(
    byte[] wav,
    int? durationMs,
    DictateContext context,
    bool stream = false)
  {
    AudioUploadPart audio = AudioUploadPart.FromWav(wav);
    MultipartFormBuilder form = new();
    form.AddJson("context", context.ToJson());
    if (stream)
    {
      form.AddText("stream", "true");
    }
    // Null, zero and negative durations leave the duration_ms part out entirely.
    if (durationMs is > 0)
    {
      form.AddText("duration_ms", durationMs.Value.ToString());
    }
    // Audio is added last so it follows context and the optional parts.
    form.AddFile(name: "audio", fileName: audio.FileName, contentType: audio.ContentType, bytes: audio.Bytes);
    return (form.Build(), form.ContentType);
  }
}
