namespace Rewindow;

/// A flat, light look for the tray menu, close to the Windows 11 shell menus.
internal static class TrayMenuRenderer
{
    public static void Apply(ContextMenuStrip menu)
    {
        menu.Renderer = new ToolStripProfessionalRenderer(new Colors()) { RoundedEdges = false };
        menu.Padding = new Padding(2, 4, 2, 4);
        menu.BackColor = Color.FromArgb(249, 249, 249);
    }

    private sealed class Colors : ProfessionalColorTable
    {
        private static readonly Color Back = Color.FromArgb(249, 249, 249);
        private static readonly Color Hover = Color.FromArgb(230, 236, 245);
        public override Color ToolStripDropDownBackground => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color MenuBorder => Color.FromArgb(200, 200, 200);
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color SeparatorDark => Color.FromArgb(220, 220, 220);
        public override Color SeparatorLight => Back;
    }
}
