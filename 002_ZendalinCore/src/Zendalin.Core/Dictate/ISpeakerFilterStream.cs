/*
 * The interface extends IDisposable, so each session should be disposed when done; Append and
 * Finish both take a byte count alongside the data.
 */
namespace Zendalin.Core.Dictate;

/// <summary>说话人过滤的一次会话:逐块喂 PCM,最后取回只留下本人声音的 PCM。</summary>
public interface ISpeakerFilterStream : IDisposable
{
    void Append(byte[] pcm, int count);

    byte[] Finish(int bytes);

    bool ProfileIsCurrent();
}
