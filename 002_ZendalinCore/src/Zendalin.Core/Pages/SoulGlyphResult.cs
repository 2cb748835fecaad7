namespace Zendalin.Core.Pages;

/// <summary>灵魂图标的渲染结果:文本,以及是否按图标字型渲染</summary>
public sealed record SoulGlyphResult(string Text, bool IsIconFont);
