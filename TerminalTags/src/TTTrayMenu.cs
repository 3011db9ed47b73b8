/*
 * Restyles a tray ContextMenuStrip with a fixed dark palette. Apply installs a custom professional
 * renderer fed by a custom color table. The table supplies the colors that the base renderer draws
 * by default. The renderer overrides only the highlight of selected items, painting a flat fill
 * with a one-pixel accent outline. The color fields are shared by the renderer and the table, so
 * one edit recolors both paths.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TerminalTags
{
    // Dark restyle of the tray's right-click ContextMenuStrip: a custom color
    // table over a professional renderer, with bordered hover highlights.
    internal static class TTTrayMenu
    {
        /// <summary>
        /// Surface doubles as the image-margin gradient color below, so the icon column blends into
        /// the menu body.
        /// </summary>
        private static readonly Color Surface = Color.FromArgb(31, 31, 36);
        private static readonly Color Text = Color.FromArgb(255, 255, 255);
        private static readonly Color Selected = Color.FromArgb(61, 45, 31);
        private static readonly Color Pressed = Color.FromArgb(71, 51, 31);
        private static readonly Color AccentEdge = Color.FromArgb(87, 57, 27);
        private static readonly Color Divider = Color.FromArgb(51, 51, 58);
        private static readonly Color MenuEdge = Color.FromArgb(58, 58, 62);

        public static void Apply(ContextMenuStrip menu)
        {
            // RenderMode is set before Renderer because setting RenderMode installs its own
            // renderer and would replace the custom one.
            menu.RenderMode = ToolStripRenderMode.Professional;
            // RoundedEdges false keeps the menu corners square.
            menu.Renderer = new CoalRenderer(new CoalColorTable()) { RoundedEdges = false };
            menu.BackColor = Surface;
            menu.ForeColor = Text;
        }

        private sealed class CoalRenderer : ToolStripProfessionalRenderer
        {
            public CoalRenderer(ProfessionalColorTable table) : base(table) { }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                // Disabled items never get the custom highlight, even under the pointer; they fall
                // back to the base painting.
                if (e.Item.Selected && e.Item.Enabled)
                {
                    var rect = new Rectangle(0, 0, e.Item.Size.Width, e.Item.Size.Height);
                    // Item types other than ToolStripMenuItem yield null here, which is not true,
                    // so they use Selected.
                    using (var fill = new SolidBrush(
                        (e.Item as ToolStripMenuItem)?.Pressed == true ? Pressed : Selected))
                        e.Graphics.FillRectangle(fill, rect);
                    // The outline is one pixel smaller because DrawRectangle covers width+1
                    // pixels; a 120x22 item is outlined across x 0..119 and y 0..21.
                    using (var edge = new Pen(AccentEdge))
                        e.Graphics.DrawRectangle(edge, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                }
                else
                {
                    base.OnRenderMenuItemBackground(e);
                }
            }
        }

        private sealed class CoalColorTable : ProfessionalColorTable
        {
            /// <summary>
            /// Turning off system colors keeps the properties not overridden here from following
            /// the system palette.
            /// </summary>
            public CoalColorTable() { UseSystemColors = false; }

            public override Color ToolStripDropDownBackground => Surface;
            public override Color ImageMarginGradientBegin => Surface;
            public override Color ImageMarginGradientMiddle => Surface;
            public override Color ImageMarginGradientEnd => Surface;
            public override Color ImageMarginRevealedGradientBegin => Surface;
            public override Color ImageMarginRevealedGradientMiddle => Surface;
            public override Color ImageMarginRevealedGradientEnd => Surface;
            public override Color MenuBorder => MenuEdge;
            public override Color MenuItemBorder => AccentEdge;
            public override Color MenuItemSelected => Selected;
            public override Color MenuItemSelectedGradientBegin => Selected;
            public override Color MenuItemSelectedGradientEnd => Selected;
            public override Color MenuItemPressedGradientBegin => Pressed;
            public override Color MenuItemPressedGradientMiddle => Pressed;
            public override Color MenuItemPressedGradientEnd => Pressed;
            /// <summary>
            /// Both separator tones are the same color, so a separator shows as one flat line.
            /// </summary>
            public override Color SeparatorDark => Divider;
            public override Color SeparatorLight => Divider;
        }
    }
}
