/*
 * Declares the Win32 structures and user32 imports the class uses for key injection and for
 * foreground and clipboard queries, plus the shared constants and limits. It also exposes the
 * one-shot learning readers and the pre-paste hook that delivery sets and callers consume.
 */
using System.Runtime.InteropServices;
using System.Text;
using Zendalin.Core.Input;

namespace Zendalin.Platform;

public sealed partial class UiaTextTarget
{
    /// <summary>
    /// The three input structs lay out the Win32 MOUSEINPUT, KEYBDINPUT and HARDWAREINPUT members
    /// in order. Field order and types must not change, since SendInput reads them by position.
    /// </summary>
    private struct MouseInputData
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nuint extraInfo;
    }

    private struct KeyboardInputData
    {
        public ushort virtualKey;
        public ushort scanCode;
        public uint flags;
        public uint time;
        public nuint extraInfo;
    }

    private struct HardwareInputData
    {
        public uint msg;
        public ushort paramLow;
        public ushort paramHigh;
    }

    /// <summary>
    /// All three members start at offset 0, so the union is as large as its largest member.
    /// SendInput checks the size passed as Marshal.SizeOf&lt;InputRecord&gt;() against that layout.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)]
        public MouseInputData mouse;
        [FieldOffset(0)]
        public KeyboardInputData keyboard;
        [FieldOffset(0)]
        public HardwareInputData hardware;
    }

    private struct InputRecord
    {
        public uint type;
        public InputUnion union;
    }

    /// <summary>
    /// SetLastError = true is what lets SendControlV and SendControlC read GetLastWin32Error after
    /// a partial send.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, InputRecord[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetClassNameW(nint hWnd, StringBuilder className, int maxCount);

    /// <summary>
    /// The high bit (0x8000) of the result means the key is down now; IsKeyDown tests only that
    /// bit.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint code, uint mapType);

    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyDown = 0;
    private const uint KeyEventKeyup = 2;
    private const ushort KeyControl = 0x11;
    private const ushort KeyV = 0x56;
    private const ushort KeyC = 0x43;
    private const ushort KeyReturn = 0x0D;
    private const int VkShift = 0x10;
    private const int VkMenu = 0x12;
    private const int VkLwin = 0x5B;
    private const int VkRwin = 0x5C;

    /// <summary>
    /// Character windows: CaretContextChars of text before the caret in a caret key. KeyWindowChars
    /// for caret key text, value tails and class-name buffers. ObservedTextChars for ValuePattern
    /// text seen after paste. MaxReadChars for the whole-text learning read.
    /// </summary>
    private const int CaretContextChars = 64;
    private const int KeyWindowChars = 256;
    private const int ObservedTextChars = 20_000;
    private const int MaxReadChars = 10_000;

    // "NINA" — marks events we injected so observers can ignore them.
    public const uint InjectedTag = 0x4E494E41;

    public static readonly TimeSpan DefaultReadTimeout = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan DefaultClipboardRestoreDelay = PasteTiming.ClipboardRestoreDelay;
    /// <summary>
    /// A hung clipboard call is abandoned after 4 s. A delivery or selection probe waits at most 5
    /// s for _deliveryGate.
    /// </summary>
    private static readonly TimeSpan ClipboardStaTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan DeliveryGateTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Interlocked.Exchange hands the reader out once and clears it, so a second call returns null
    /// until the next delivery sets a new one.
    /// </summary>
    public Func<CancellationToken, Task<string?>>? TakeDictateLearningReader()
        => Interlocked.Exchange(ref _dictateLearningReader, null);

    public Func<CancellationToken, Task<string?>>? TakeDictateLearningFinalReader()
        => Interlocked.Exchange(ref _dictateLearningFinalReader, null);

    public Func<Task>? BeforeVoicePasteAsync
    {
        get => _beforeVoicePaste;
        set => _beforeVoicePaste = value;
    }
}
