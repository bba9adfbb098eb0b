/*
 * Gives the app's context menus a dark look. A ToolStripRenderer paints the background, border,
 * hover and pressed highlights, item text, arrows and separators, and a static helper draws small
 * line icons at run time. The renderer and the icons share CreateRoundedRectanglePath, so
 * highlights and icon outlines use the same corner geometry.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace OBSARIX.VPN
{
    public class FluentContextMenuRenderer : ToolStripRenderer
    {
        // Стандартные цвета меню (Fluent Dark Mode)
        private readonly Color _bgColor = Color.FromArgb(32, 32, 34);
        private readonly Color _borderColor = Color.FromArgb(52, 52, 56);
        private readonly Color _hoverColor = Color.FromArgb(55, 55, 62);
        private readonly Color _pressedColor = Color.FromArgb(70, 70, 78);
        private readonly Color _separatorColor = Color.FromArgb(50, 50, 54);
        private readonly Color _textColor = Color.FromArgb(245, 245, 245);

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var brush = new SolidBrush(_bgColor))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (var pen = new Pen(_borderColor, 1))
            {
                // Width - 1 and Height - 1 are needed because DrawRectangle with a 1-pixel pen
                // covers width + 1 pixels. On a 150×80 menu the outline runs over x 0–149 and y
                // 0–79, so it stays inside the strip.
                var rect = new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
                e.Graphics.DrawRectangle(pen, rect);
            }
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Idle items get no fill, so the background painted in OnRenderToolStripBackground
            // shows through.
            if (e.Item.Selected || e.Item.Pressed)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The highlight is inset by 3 px on the left and right and by 2 px on the top and
                // bottom. A 200×24 item gets a 194×20 pill at (3, 2) with 4 px corners. Pressed is
                // checked before hover, so its colour wins.
                var rect = new Rectangle(3, 2, e.Item.Width - 6, e.Item.Height - 4);
                using (var path = FluentIconHelper.CreateRoundedRectanglePath(rect, 4))
                using (var brush = new SolidBrush(e.Item.Pressed ? _pressedColor : _hoverColor))
                {
                    e.Graphics.FillPath(brush, path);
                }
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // The item's image is drawn here, in the text pass, at a fixed x of 8 and centred
            // vertically. An 18 px icon in a 24 px item lands at y = (24 - 18) / 2 = 3.
            if (e.Item.Image != null)
            {
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                int imgX = 8;
                int imgY = (e.Item.Height - e.Item.Image.Height) / 2;
                e.Graphics.DrawImage(e.Item.Image, new Rectangle(imgX, imgY, e.Item.Image.Width, e.Item.Image.Height));
            }

            // Коррекция выравнивания и отступов текста для идеального попадания в отступы сеточки иконки (32px отступ, центровка по вертикали)
            int textLeft = e.Item.Image != null ? 32 : 10;
            // Text starts at 32 px when there is an icon and at 10 px without one. An extra 24 px
            // is reserved on the right only for items that open a submenu. For a 200 px item with
            // both, the text box is 200 - 32 - 24 = 144 px wide, and Math.Max keeps it at least 10
            // px wide.
            int arrowSpace = (e.Item is ToolStripMenuItem mi && mi.HasDropDownItems) ? 24 : 10;
            var textRect = new Rectangle(textLeft, 0, Math.Max(10, e.Item.Width - textLeft - arrowSpace), e.Item.Height);

            // NoPrefix makes an ampersand print as itself instead of turning into a mnemonic
            // underline.
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, textRect, _textColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Color.FromArgb(210, 210, 215);
            base.OnRenderArrow(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Draws a 1 px rule through the vertical middle with a 10 px margin at each end, for
            // example from x 10 to 190 on a 200 px separator.
            int centerY = e.Item.Height / 2;
            using (var pen = new Pen(_separatorColor, 1))
            {
                e.Graphics.DrawLine(pen, 10, centerY, e.Item.Width - 10, centerY);
            }
        }
    }

    /// <summary>
    /// Each Create…Icon method returns a new 18×18 ARGB bitmap that the caller owns and must
    /// dispose. Undrawn pixels stay transparent, so the icons sit cleanly on the dark menu.
    /// </summary>
    public static class FluentIconHelper
    {
        public static Image CreateAppWindowIcon()
        {
            var bmp = new Bitmap(18, 18, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.FromArgb(225, 225, 230), 1.5f))
                {
                    using (var path = CreateRoundedRectanglePath(new Rectangle(2, 2, 14, 14), 2))
                    {
                        g.DrawPath(pen, path);
                        g.DrawLine(pen, 2, 6, 16, 6); // Линия заголовка окна
                    }
                }
            }
            return bmp;
        }

        public static Image CreateVpnIcon(bool active)
        {
            var bmp = new Bitmap(18, 18, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The active flag only switches the stroke from light grey to green; the shape
                // stays the same.
                var color = active ? Color.FromArgb(74, 222, 128) : Color.FromArgb(225, 225, 230);
                using (var pen = new Pen(color, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    using (var path = new GraphicsPath())
                    {
                        // Traces a shield from its top centre (9, 2): the right shoulder, down the
                        // right side, a curve to the point at (9, 16), then back up the left side
                        // to (3, 4). CloseFigure then joins (3, 4) back to the start.
                        path.AddLine(9, 2, 15, 4);
                        path.AddLine(15, 4, 15, 9);
                        path.AddBezier(15, 9, 14, 13, 9, 16, 9, 16);
                        path.AddBezier(9, 16, 4, 13, 3, 9, 3, 9);
                        path.AddLine(3, 9, 3, 4);
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                }
            }
            return bmp;
        }

        public static Image CreateSupportIcon()
        {
            var bmp = new Bitmap(18, 18, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.FromArgb(225, 225, 230), 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    // A 14×11 rounded box forms the body of a speech bubble. The two lines draw a
                    // tail from its bottom edge at (5, 13) down to (3, 16) and back to (9, 13).
                    using (var path = CreateRoundedRectanglePath(new Rectangle(2, 2, 14, 11), 3))
                    {
                        g.DrawPath(pen, path);
                        g.DrawLine(pen, 5, 13, 3, 16);
                        g.DrawLine(pen, 3, 16, 9, 13);
                    }
                }
            }
            return bmp;
        }

        public static Image CreateEmailIcon()
        {
            var bmp = new Bitmap(18, 18, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.FromArgb(225, 225, 230), 1.5f))
                {
                    using (var path = CreateRoundedRectanglePath(new Rectangle(2, 4, 14, 10), 2))
                    {
                        g.DrawPath(pen, path);
                        // Both diagonals meet at (9, 10), forming the envelope flap as a V from
                        // the top corners.
                        g.DrawLine(pen, 3, 5, 9, 10);
                        g.DrawLine(pen, 15, 5, 9, 10);
                    }
                }
            }
            return bmp;
        }

        public static Image CreateExitIcon()
        {
            var bmp = new Bitmap(18, 18, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.FromArgb(248, 113, 113), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(pen, 4, 4, 14, 14);
                    g.DrawLine(pen, 14, 4, 4, 14);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Builds a closed outline from four quarter arcs, clockwise from top-left. Each arc sits
        /// in a diameter-sized square moved into one corner, and AddArc joins it to the previous
        /// arc with a straight edge. For rect (3, 2, 194, 20) with radius 4, the squares are 8×8 at
        /// (3, 2), (189, 2), (189, 14) and (3, 14). The caller disposes the returned path.
        /// </summary>
        public static GraphicsPath CreateRoundedRectanglePath(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            int diameter = radius * 2;
            var arc = new Rectangle(rect.Location, new Size(diameter, diameter));

            path.AddArc(arc, 180, 90);
            arc.X = rect.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = rect.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = rect.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();

            return path;
        }
    }
}
