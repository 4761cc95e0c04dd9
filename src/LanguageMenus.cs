/*
 * Gives the program's drop-down menus one look. Create returns a context menu drawn by the
 * professional renderer with a custom colour table. Badge draws small rounded tags with a language
 * mark for use as item images. DisposeImages frees the images attached to a menu's items.
 */
namespace TranslatorTool;

/// <summary>The drop-down menus under the language and phrase buttons.</summary>
internal static class LanguageMenus
{
    /// <summary>
    /// Only the listed colours are replaced; any others keep the ProfessionalColorTable defaults.
    /// </summary>
    private sealed class Colors : ProfessionalColorTable
    {
        public override Color MenuBorder => Theme.Border;
        public override Color MenuItemBorder => Theme.Accent;
        /// <summary>
        /// The hover tint and the checked background match; a checked item under the mouse gets the
        /// slightly darker shade.
        /// </summary>
        public override Color MenuItemSelected => Color.FromArgb(228, 233, 250);
        public override Color ToolStripDropDownBackground => Color.White;
        /// <summary>
        /// All three gradient stops are white, so the image margin is plain white rather than a
        /// gradient.
        /// </summary>
        public override Color ImageMarginGradientBegin => Color.White;
        public override Color ImageMarginGradientMiddle => Color.White;
        public override Color ImageMarginGradientEnd => Color.White;
        public override Color CheckBackground => Color.FromArgb(228, 233, 250);
        public override Color CheckSelectedBackground => Color.FromArgb(214, 221, 248);
    }

    /// <summary>
    /// Each call builds a new menu with its own renderer and font; the caller owns and disposes it.
    /// </summary>
    public static ContextMenuStrip Create() => new()
    {
        Renderer = new ToolStripProfessionalRenderer(new Colors()) { RoundedEdges = false },
        Font = new("Segoe UI", 10),
        ForeColor = Theme.Ink,
        BackColor = Color.White,
    };

    /// <summary>A 20 px rounded tag with a short language mark, the size of the action icons; menus scale it to their image size.</summary>
    public static Bitmap Badge(string text)
    {
        Bitmap image = new(20, 20);
        using Graphics g = Graphics.FromImage(image);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // The path spans 0 to 19 so that it fits inside the 20 px bitmap.
        using (var path = Theme.Round(new(0, 0, 19, 19), 5))
        using (SolidBrush fill = new(Theme.Accent)) g.FillPath(fill, path);
        using Font font = new(text == "中" ? "Microsoft YaHei" : "Segoe UI", text == "中" ? 11 : 8.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        using StringFormat centre = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // A rectangle 20.5 px tall moves the centred text down by a quarter pixel. The mark "中" is
        // drawn in Microsoft YaHei at 11 px and any other text in Segoe UI at 8.5 px.
        g.DrawString(text, font, Brushes.White, new RectangleF(0, 0, 20, 20.5f), centre);
        return image;
    }

    public static void DisposeImages(ContextMenuStrip menu)
    {
        // Only the images are freed. The items keep their references, so the menu should not be
        // drawn again with these images.
        foreach (ToolStripItem item in menu.Items) item.Image?.Dispose();
    }
}
