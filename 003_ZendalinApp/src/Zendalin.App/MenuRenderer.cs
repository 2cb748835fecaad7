using System.Drawing;
using WinForms = System.Windows.Forms;

namespace Zendalin.App;

/// <summary>托盘菜单的浅色 / 深色外观。</summary>
internal sealed class MenuRenderer : WinForms.ToolStripProfessionalRenderer
{
    private readonly Color _text;
    private readonly Color _disabledText;

    public MenuRenderer(bool isDark)
        : base(new MenuColors(isDark))
    {
        // Square corners on the tray menu.
        RoundedEdges = false;
        _text = isDark ? Color.FromArgb(242, 242, 242) : Color.FromArgb(28, 28, 30);
        _disabledText = isDark ? Color.FromArgb(128, 128, 132) : Color.FromArgb(160, 160, 166);
    }

    protected override void OnRenderItemText(WinForms.ToolStripItemTextRenderEventArgs e)
    {
        // Text colour is set here because the colour table has no entry for item text.
        e.TextColor = e.Item.Enabled ? _text : _disabledText;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(WinForms.ToolStripArrowRenderEventArgs e)
    {
        // An item-less arrow is drawn in the enabled colour.
        e.ArrowColor = e.Item?.Enabled == false ? _disabledText : _text;
        base.OnRenderArrow(e);
    }

    private sealed class MenuColors : WinForms.ProfessionalColorTable
    {
        private readonly Color _background;
        private readonly Color _selected;
        private readonly Color _border;
        private readonly Color _separator;

        public MenuColors(bool isDark)
        {
            // Keeps the table off system colours so the values below apply.
            UseSystemColors = false;
            _background = isDark ? Color.FromArgb(44, 44, 46) : Color.FromArgb(250, 250, 250);
            _selected = isDark ? Color.FromArgb(64, 64, 68) : Color.FromArgb(232, 232, 236);
            _border = isDark ? Color.FromArgb(60, 60, 64) : Color.FromArgb(222, 222, 226);
            _separator = isDark ? Color.FromArgb(72, 72, 76) : Color.FromArgb(228, 228, 232);
        }

        public override Color ToolStripDropDownBackground => _background;
        public override Color ImageMarginGradientBegin => _background;
        public override Color ImageMarginGradientMiddle => _background;
        public override Color ImageMarginGradientEnd => _background;
        public override Color MenuBorder => _border;
        /// <summary>
        /// Border matches the highlight, so a selected item shows no separate outline.
        /// </summary>
        public override Color MenuItemBorder => _selected;
        public override Color MenuItemSelected => _selected;
        public override Color MenuItemSelectedGradientBegin => _selected;
        public override Color MenuItemSelectedGradientEnd => _selected;
        public override Color MenuItemPressedGradientBegin => _selected;
        public override Color MenuItemPressedGradientEnd => _selected;
        public override Color CheckBackground => _selected;
        public override Color CheckSelectedBackground => _selected;
        public override Color CheckPressedBackground => _selected;
        public override Color SeparatorDark => _separator;
        /// <summary>
        /// The light separator line matches the background, so only the dark line shows.
        /// </summary>
        public override Color SeparatorLight => _background;
    }
}
