using System.Runtime.InteropServices;
using NAudio.Dmo;

namespace Zendalin.Platform;

/// <summary>
/// The DMO IMediaObject interface (mediaobj.h) of the voice-capture AEC DMO.
/// COM dispatches by vtable slot, so every method is declared, in order.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("d8ad0f58-5494-4102-97c5-ec798e59bcf4")]
internal interface IAecMediaObject
{
    [PreserveSig] int GetStreamCount(out int inputStreams, out int outputStreams);
    [PreserveSig] int GetInputStreamInfo(int inputStreamIndex, out int flags);
    [PreserveSig] int GetOutputStreamInfo(int outputStreamIndex, out int flags);
    [PreserveSig] int GetInputType(int inputStreamIndex, int typeIndex, out DmoMediaType mediaType);
    [PreserveSig] int GetOutputType(int outputStreamIndex, int typeIndex, out DmoMediaType mediaType);
    [PreserveSig] int SetInputType(int inputStreamIndex, [In] ref DmoMediaType mediaType, int flags);
    [PreserveSig] int SetOutputType(int outputStreamIndex, [In] ref DmoMediaType mediaType, int flags);
    [PreserveSig] int GetInputCurrentType(int inputStreamIndex, out DmoMediaType mediaType);
    [PreserveSig] int GetOutputCurrentType(int outputStreamIndex, out DmoMediaType mediaType);
    [PreserveSig] int GetInputSizeInfo(int inputStreamIndex, out int size, out int maxLookahead, out int alignment);
    [PreserveSig] int GetOutputSizeInfo(int outputStreamIndex, out int size, out int alignment);
    [PreserveSig] int GetInputMaxLatency(int inputStreamIndex, out long maxLatency);
    [PreserveSig] int SetInputMaxLatency(int inputStreamIndex, long maxLatency);
    [PreserveSig] int Flush();
    [PreserveSig] int Discontinuity(int inputStreamIndex);
    [PreserveSig] int AllocateStreamingResources();
    [PreserveSig] int FreeStreamingResources();
    [PreserveSig] int GetInputStatus(int inputStreamIndex, out int flags);
    [PreserveSig] int ProcessInput(int inputStreamIndex, [MarshalAs(UnmanagedType.Interface)] IMediaBuffer mediaBuffer,
        int flags, long timestamp, long timeLength);
    [PreserveSig] int ProcessOutput(DmoProcessOutputFlags flags, int outputBufferCount,
        [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] DmoOutputDataBuffer[] outputBuffers, out int status);
    [PreserveSig] int Lock([MarshalAs(UnmanagedType.Bool)] bool acquireLock);
}
