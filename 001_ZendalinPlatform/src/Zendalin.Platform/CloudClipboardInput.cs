/*
 * Reads and writes clipboard text through ClipboardMarkedText, tagging copies with the
 * CanUploadToCloudClipboard marker.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zendalin.Platform;

public static class CloudClipboardInput
{
	[DllImport("user32.dll")]
	public static extern uint GetClipboardSequenceNumber();

	public static string? Read()
	{
		return ClipboardMarkedText.Read(true);
	}

	public static bool Copy(string? text)
	{
		return ClipboardMarkedText.Write(text, new string[1] { "CanUploadToCloudClipboard" });
	}
}
