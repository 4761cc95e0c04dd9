/*
 * Draws button icons in code as 20×20 bitmaps, so the buttons need no image files. The constructor
 * applies the theme, then draws the chosen icon in white for a primary button and in Theme.Ink
 * otherwise. Draw sets up one round-capped pen and one brush, then picks the drawing in a switch.
 * Some icons are line strokes, some are filled shapes, and the translate icon is text. The button
 * owns the bitmap it creates and frees it in Dispose.
 */
using System.Drawing.Drawing2D;

namespace TranslatorTool;

/// <summary>
/// Every value has its own case in Draw; a new value without a case would get a blank bitmap.
/// </summary>
internal enum ActionIcon { Translate, Clear, Copy, Delay, Execute, Settings, Collapse, PasteTranslate, Phrases, Screenshot, Swap }

/// <summary>A square button with an icon drawn in code, so no image files ship with the program.</summary>
internal sealed class IconButton : ModernButton
{
    /// <summary>
    /// All coordinates in Draw assume this 20 px canvas, with its centre at (10, 10).
    /// </summary>
    private const int IconSize = 20;

    public IconButton(ActionIcon icon, bool primary)
    {
        Theme.IconButton(this, primary);
        // The colour is baked into the bitmap once, so the glyph does not follow later changes to
        // the theme.
        Image = Draw(icon, primary ? Color.White : Theme.Ink);
    }

    private static Bitmap Draw(ActionIcon icon, Color color)
    {
        // A new Bitmap starts fully transparent, so only the strokes show over the button's own
        // background.
        Bitmap image = new(IconSize, IconSize);
        using Graphics g = Graphics.FromImage(image);
        // Anti-aliasing matters at this size; without it the diagonal and round strokes look
        // jagged at 1.7 px.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using Pen pen = new(color, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using SolidBrush brush = new(color);
        switch (icon)
        {
            case ActionIcon.Translate:
                // "文" and "A" side by side is the usual sign for translation.
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The negative offset offsets the padding that DrawString adds around text. The
                // large character sits at the top left, and the smaller letter overlaps it toward
                // the bottom right.
                using (Font han = new("Microsoft YaHei", 13, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString("文", han, brush, -3, -3);
                using (Font latin = new("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString("A", latin, brush, 8, 5);
                break;
            case ActionIcon.Clear:
                // Two diagonals between 5 and 15 form an X that is centred on the canvas.
                g.DrawLine(pen, 5, 5, 15, 15); g.DrawLine(pen, 15, 5, 5, 15);
                break;
            case ActionIcon.Copy:
                // The back sheet shows only where the front one does not cover it.
                g.DrawLines(pen, new PointF[] { new(3, 13), new(3, 3), new(12, 3) });
                using (GraphicsPath front = Theme.Round(new(7, 7, 10, 11), 2)) g.DrawPath(pen, front);
                break;
            case ActionIcon.Delay:
                // A circle from 2 to 18 is centred at (10, 10); the hands run from there up to 5.5
                // and down to the right.
                g.DrawEllipse(pen, 2, 2, 16, 16);
                g.DrawLines(pen, new PointF[] { new(10, 5.5f), new(10, 10), new(13.5f, 12) });
                break;
            case ActionIcon.Execute:
                // A paper plane pointing right.
                g.DrawPolygon(pen, new PointF[] { new(2, 3), new(18, 10), new(2, 17), new(5, 10) });
                g.DrawLine(pen, 5, 10, 11, 10);
                break;
            case ActionIcon.Settings:
                using (Pen tooth = new(color, 3.2f))
                {
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight teeth are spaced π/4 apart. For i = 0 the tooth runs from (15.5,
                        // 10) to (18.5, 10), from radius 5.5 out to 8.5.
                        double angle = i * Math.PI / 4;
                        // The thick tooth pen uses the default flat caps, so the teeth end square,
                        // unlike the round-capped outline pen.
                        g.DrawLine(tooth, 10 + (float)Math.Cos(angle) * 5.5f, 10 + (float)Math.Sin(angle) * 5.5f, 10 + (float)Math.Cos(angle) * 8.5f, 10 + (float)Math.Sin(angle) * 8.5f);
                    }
                }
                // The rim has radius 5.5, so it covers the inner ends of the teeth; the hub below
                // has radius 2.5.
                g.DrawEllipse(pen, 4.5f, 4.5f, 11, 11);
                g.DrawEllipse(pen, 7.5f, 7.5f, 5, 5);
                break;
            case ActionIcon.Collapse:
                // An arrow into the screen edge the window folds to.
                g.DrawLine(pen, 3, 10, 13, 10);
                g.DrawLines(pen, new PointF[] { new(9, 6), new(13, 10), new(9, 14) });
                // The bar at x = 17 stands for the screen edge; the arrow stops at 13, which
                // leaves a gap before it.
                g.DrawLine(pen, 17, 3, 17, 17);
                break;
            case ActionIcon.PasteTranslate:
                using (GraphicsPath board = Theme.Round(new(3, 4, 14, 14), 2)) g.DrawPath(pen, board);
                // The clip spans y 2 to 6 and is filled over the board's top edge at y 4, so it
                // reads as a clipboard.
                using (GraphicsPath clip = Theme.Round(new(7, 2, 6, 4), 1)) g.FillPath(brush, clip);
                g.DrawLine(pen, 6.5f, 10, 13.5f, 10); g.DrawLine(pen, 6.5f, 14, 11.5f, 14);
                break;
            case ActionIcon.Phrases:
                // A speech bubble with lines of text.
                using (GraphicsPath bubble = Theme.Round(new(2, 3, 16, 11), 3))
                {
                    // The tail starts at y 14, the bubble's bottom (3 + 11). Adding it to the same
                    // path lets one DrawPath stroke the outline and the tail together.
                    bubble.AddPolygon(new PointF[] { new(5, 14), new(5, 18), new(9, 14) });
                    g.DrawPath(pen, bubble);
                }
                g.DrawLine(pen, 5.5f, 7, 14.5f, 7); g.DrawLine(pen, 5.5f, 10.5f, 11.5f, 10.5f);
                break;
            case ActionIcon.Screenshot:
                // Corner marks of a selected region, around the text line it reads.
                g.DrawLines(pen, new PointF[] { new(2, 7), new(2, 2), new(7, 2) });
                g.DrawLines(pen, new PointF[] { new(13, 2), new(18, 2), new(18, 7) });
                g.DrawLines(pen, new PointF[] { new(18, 13), new(18, 18), new(13, 18) });
                g.DrawLines(pen, new PointF[] { new(7, 18), new(2, 18), new(2, 13) });
                g.DrawLine(pen, 6, 8, 14, 8); g.DrawLine(pen, 6, 12, 12, 12);
                break;
            case ActionIcon.Swap:
                // Two arrows point in opposite directions, the upper one right and the lower one
                // left.
                g.DrawLine(pen, 3, 6, 17, 6); g.DrawLines(pen, new PointF[] { new(13.5f, 2.5f), new(17, 6), new(13.5f, 9.5f) });
                g.DrawLine(pen, 17, 14, 3, 14); g.DrawLines(pen, new PointF[] { new(6.5f, 10.5f), new(3, 14), new(6.5f, 17.5f) });
                break;
        }
        // The caller takes ownership; the constructor hands the bitmap to Image, and Dispose frees
        // it.
        return image;
    }

    protected override void Dispose(bool disposing)
    {
        // The button created this bitmap itself, so it frees it along with the control.
        if (disposing) Image?.Dispose();
        base.Dispose(disposing);
    }
}
