/*
 * Gives the tray menu a flat, light look on top of the WinForms professional renderer. Apply sets
 * a Renderer whose colors come from Colors, so the shades live in that table. On Mono, the
 * Renderer also draws every visible item of a closed menu with fixed, item-local offsets.
 */
namespace Rewindow;

/// A flat, light look for the tray menu, close to the Windows 11 shell menus.
internal static class TrayMenuRenderer
{
    public static void Apply(ContextMenuStrip menu)
    {
        menu.Renderer = new Renderer();
        menu.Padding = new Padding(2, 4, 2, 4);
        // Same value as Colors.Back, so the strip matches the drop-down background; change both
        // together.
        menu.BackColor = Color.FromArgb(249, 249, 249);
    }

    private sealed class Renderer() : ToolStripProfessionalRenderer(new Colors())
    {
        /// Mono paints a menu's items only while it is open; a picture of the closed menu
        /// (--render-menu) draws them here.
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            base.OnRenderToolStripBackground(e);
            // The base background is drawn in every case, but items are drawn by hand only for a
            // hidden strip under Mono; on .NET there is no Mono.Runtime type.
            if (e.ToolStrip.Visible || Type.GetType("Mono.Runtime") == null) return;
            foreach (ToolStripItem item in e.ToolStrip.Items)
            {
                if (!item.Available) continue;
                var state = e.Graphics.Save();
                // Moves the origin to the item's top-left corner, so the rectangles below are
                // item-local; the Restore at the end of the loop undoes it before the next item.
                e.Graphics.TranslateTransform(item.Bounds.Left, item.Bounds.Top);
                if (item is ToolStripSeparator)
                    DrawSeparator(new ToolStripSeparatorRenderEventArgs(e.Graphics, (ToolStripSeparator)item, false));
                else
                {
                    // Text starts 32 px in, past the check column, and ends 8 px short of the
                    // right edge: a 200 px item gets text from x 32 to 192.
                    var text = new Rectangle(32, 0, item.Width - 40, item.Height);
                    var color = item.Enabled ? Color.Black : Color.Gray;
                    DrawItemText(new ToolStripItemTextRenderEventArgs(e.Graphics, item, item.Text, text, color, item.Font, ContentAlignment.MiddleLeft));
                    if (item is ToolStripMenuItem { ShortcutKeyDisplayString: { } keys })
                        DrawItemText(new ToolStripItemTextRenderEventArgs(e.Graphics, item, keys, text, color, item.Font, ContentAlignment.MiddleRight));
                    if (item is ToolStripMenuItem { Checked: true } check)
                        DrawItemCheck(new ToolStripItemImageRenderEventArgs(e.Graphics, check, new Rectangle(4, (item.Height - 16) / 2, 16, 16)));
                    if (item is ToolStripMenuItem { HasDropDownItems: true })
                        DrawArrow(new ToolStripArrowRenderEventArgs(e.Graphics, item, new Rectangle(item.Width - 20, 0, 16, item.Height), Color.Black, ArrowDirection.Right));
                }
                e.Graphics.Restore(state);
            }
        }
    }

    private sealed class Colors : ProfessionalColorTable
    {
        private static readonly Color Back = Color.FromArgb(249, 249, 249);
        private static readonly Color Hover = Color.FromArgb(230, 236, 245);
        public override Color ToolStripDropDownBackground => Back;
        /// <summary>
        /// All three gradient stops equal Back, so the image margin shows no band.
        /// </summary>
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color MenuBorder => Color.FromArgb(200, 200, 200);
        /// <summary>
        /// The border matches the hover fill, so a selected item shows no outline.
        /// </summary>
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color SeparatorDark => Color.FromArgb(220, 220, 220);
        public override Color SeparatorLight => Back;
    }
}
