namespace Zendalin.Platform;

/// <summary>焦点元素能不能改:读不出只读属性时是 Unknown。</summary>
public enum FocusWritability
{
    Unknown,
    Writable,
    ReadOnly,
}
