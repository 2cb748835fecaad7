/*
 * Injects a press and release of NeutralVirtualKey through SendInput and tags both events with
 * UiaTextTarget.InjectedTag in ExtraInfo. LastSentCount records how many events Windows accepted:
 * -1 before any send, 0 if the call threw.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zendalin.Platform;

internal static class KeyboardOutput
{
	private const uint KeyEventKeyUp = 2u;

	private const uint InputKeyboard = 1u;

	private const ushort NeutralVirtualKey = 255;

	private static int _lastSentCount = -1;

	public static int LastSentCount => Volatile.Read(ref _lastSentCount);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern uint SendInput(uint count, Input[] inputs, int size);

	public static void SendNeutralKey()
	{
		Input[] inputs = new Input[2]
		{
			CreateKeyInput(isUp: false),
			CreateKeyInput(isUp: true)
		};
		try
		{
			// SendInput returns the number of events inserted, so 2 means both down and up went
			// through.
			Volatile.Write(ref _lastSentCount, (int)SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()));
		}
		catch (Exception)
		{
			Volatile.Write(ref _lastSentCount, 0);
		}
	}

	private static Input CreateKeyInput(bool isUp)
	{
		return new Input
		{
			Type = InputKeyboard,
			Data = new InputUnion
			{
				Keyboard = new KeyboardInput
				{
					VirtualKey = NeutralVirtualKey,
					ScanCode = 0,
					Flags = (isUp ? KeyEventKeyUp : 0u),
					Time = 0u,
					ExtraInfo = UiaTextTarget.InjectedTag
				}
			}
		};
	}

	/// <summary>
	/// Mirrors the Win32 INPUT union: all three layouts start at offset 0, so Input is as large as
	/// its biggest member, and the size passed to SendInput depends on that.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	private struct InputUnion
	{
		[FieldOffset(0)]
		public MouseInput Mouse;

		[FieldOffset(0)]
		public KeyboardInput Keyboard;

		[FieldOffset(0)]
		public HardwareInput Hardware;
	}

	private struct MouseInput
	{
		public int X;

		public int Y;

		public uint MouseData;

		public uint Flags;

		public uint Time;

		public nuint ExtraInfo;
	}

	private struct HardwareInput
	{
		public uint Message;

		public ushort ParamLow;

		public ushort ParamHigh;
	}

	private struct Input
	{
		public uint Type;

		public InputUnion Data;
	}

	private struct KeyboardInput
	{
		public ushort VirtualKey;

		public ushort ScanCode;

		public uint Flags;

		public uint Time;

		public nuint ExtraInfo;
	}
}
