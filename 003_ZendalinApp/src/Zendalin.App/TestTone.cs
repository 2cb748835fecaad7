using System;
using System.Buffers.Binary;

namespace Zendalin.App;

/// <summary>AEC 自检用的测试音：16 kHz 单声道 PCM16 正弦波。</summary>
internal static class TestTone
{
    private const int SampleRate = 16000;

    public static byte[] Sine(int milliseconds, short amplitude, double hz)
    {
        int samples = SampleRate * milliseconds / 1000;
        var pcm = new byte[samples * 2];
        for (int i = 0; i < samples; i++)
        {
            short value = (short)(amplitude * Math.Sin(2 * Math.PI * hz * i / SampleRate));
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), value);
        }
        return pcm;
    }
}
