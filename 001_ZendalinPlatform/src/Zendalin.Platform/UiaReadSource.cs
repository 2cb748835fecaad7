/*
 * NotMeasured comes first, so it is the enum's default value before any read.
 */
namespace Zendalin.Platform;

/// <summary>上一次读焦点上下文走的是哪条路。</summary>
public enum UiaReadSource
{
    NotMeasured,
    TextPattern,
    ValuePattern,
    NoPattern,
    Password,
    NoFocusedElement,
    TimedOut,
    Failed,
}
