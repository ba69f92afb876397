/*
 * Recolours a WinForms context menu dark: a ProfessionalColorTable subclass feeds the renderer the
 * same three colours, and the menu and its items are also given the background and text colours
 * directly.
 */
using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace GarleNo.Launcher.Shell;

/// <summary>The tray menu in the window's dark colours.</summary>
internal static class TrayMenuTheme
{
    private static readonly Color Back = Color.FromArgb(11, 11, 13);
    private static readonly Color Hover = Color.FromArgb(38, 38, 44);
    private static readonly Color Text = Color.FromArgb(236, 236, 240);

    public static void Apply(ContextMenuStrip menu)
    {
        menu.Renderer = new ToolStripProfessionalRenderer(new Colors()) { RoundedEdges = false };
        menu.BackColor = Back;
        menu.ForeColor = Text;
        // Call this after the items are added, since only items already in the menu get the
        // colours.
        foreach (ToolStripItem item in menu.Items)
        {
            item.BackColor = Back;
            item.ForeColor = Text;
        }
    }

    /// <summary>
    /// Hover is used for borders, selection and check marks, and the light separator line matches
    /// the background.
    /// </summary>
    private sealed class Colors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color MenuBorder => Hover;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color SeparatorDark => Hover;
        public override Color SeparatorLight => Back;
        public override Color CheckBackground => Hover;
        public override Color CheckSelectedBackground => Hover;
    }
}
