using Zendalin.Core.Input;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDataObject = System.Windows.DataObject;

namespace Zendalin.Platform;

/// <summary>
/// 带本程序标记格式的剪贴板纯文本:写入时把标记格式(值见 <see cref="ClipboardWriteMarkers.ValueFor"/>)
/// 和文本放在同一个数据对象里。必须在 STA 线程上调用。
/// </summary>
public static class ClipboardMarkedText
{
    /// <summary>
    /// 写入文本和标记格式;带标记的写入失败时退回只写纯文本,返回 true 表示走了这条兜底路径。
    /// 剪贴板被别的程序占着(可重试)时照样抛出,由调用方重试。
    /// </summary>
    public static bool Write(string text, IReadOnlyList<string> markerFormats)
    {
        var data = new WpfDataObject();
        data.SetData(WpfDataFormats.UnicodeText, text, autoConvert: true);
        foreach (var format in markerFormats)
            data.SetData(format, new MemoryStream(ClipboardWriteMarkers.ValueFor(format)), autoConvert: false);

        try
        {
            WpfClipboard.SetDataObject(data, copy: true);
            return false;
        }
        catch (Exception exception) when (!ClipboardRetryPolicy.IsRetryable(exception))
        {
            WpfClipboard.SetText(text);
            return true;
        }
    }

    /// <summary>
    /// 读剪贴板里的纯文本;<paramref name="skipNotForUpload"/> 时,带「不上传云剪贴板」标记的内容返回 null。
    /// </summary>
    public static string? Read(bool skipNotForUpload = false)
    {
        var data = WpfClipboard.GetDataObject();
        if (data == null || !data.GetDataPresent(WpfDataFormats.UnicodeText, autoConvert: true))
            return null;

        if (skipNotForUpload
            && data.GetDataPresent(ClipboardCloudSync.DoNotUploadFormat, autoConvert: false)
            && data.GetData(ClipboardCloudSync.DoNotUploadFormat, autoConvert: false) is MemoryStream marker
            && marker.ToArray().AsSpan().SequenceEqual(ClipboardCloudSync.DoNotUploadValue()))
            return null;

        return data.GetData(WpfDataFormats.UnicodeText, autoConvert: true) as string;
    }
}
