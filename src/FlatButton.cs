/*
 * Draws a custom rounded button with an optional left icon tile and either one title line or a
 * title with a subtitle, followed by a checkbox or chevron on the right. The mouse and enable
 * handlers only set the hover and down flags and call Invalidate. OnPaint rebuilds the whole look
 * from those flags and the public fields on every repaint. The fields are plain fields, so
 * changing Title, Busy, Checked and the like shows only after the caller invalidates the control.
 * OnPaint picks the background style in order: OrangeStyle first, then Primary, then the card
 * look.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalriZa
{
    internal class FlatButton : Control
    {
        public Glyph Icon = Glyph.None;
        public string Title = string.Empty;
        public string Sub = string.Empty;
        public bool Primary;
        /// <summary>
        /// While Busy is set, BusyText replaces Title and Sub is hidden, so the single-line layout
        /// is drawn.
        /// </summary>
        public bool Busy;
        public string BusyText = "Bitte warten …";
        public bool OrangeStyle;
        public float TitlePt = 10.5f;
        public Color IconColor = Theme.Cyan;
        public string IconName;     // Icons.Draw(); overrides the built-in Glyph
        public bool ShowCheck;      // draw a checkbox instead of the chevron
        /// <summary>
        /// Checked is only drawn when ShowCheck is set and the subtitle layout is active. Nothing
        /// in this class toggles it on click.
        /// </summary>
        public bool Checked;
        private bool hover, down;

        public FlatButton()
        {
            // The control paints itself completely and double-buffered in OnPaint. ResizeRedraw is
            // needed because every measure in OnPaint is derived from Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            BackColor = Theme.Bg;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true; Invalidate(); base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving also clears down, so dragging out while the button is pressed does not leave
            // it looking pressed.
            hover = down = false; Invalidate(); base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            down = true; Invalidate(); base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            down = false; Invalidate(); base.OnMouseUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate(); base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            g.Clear(BackColor);
            // The half-pixel offset and the 1.5 shrink keep the outline stroke inside the client
            // area. For example, a 200×40 control gives a path from 0.5 to 199 horizontally.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            float radius = Theme.S(10);
            using (GraphicsPath path = Theme.Round(r, radius))
            {
                if (OrangeStyle)
                {
                    Color a = hover ? Color.FromArgb(255, 155, 50) : Theme.Orange;
                    Color b = hover ? Theme.Orange : Theme.OrangeDark;
                    // When pressed, the two gradient ends are swapped, so the button looks
                    // inverted.
                    if (down) { Color tmp = a; a = b; b = tmp; }
                    // An angle of 90 makes the gradient run top to bottom over the full client
                    // rectangle, not just the path bounds.
                    using (LinearGradientBrush brush = new LinearGradientBrush(new RectangleF(0, 0, Width, Height), a, b, 90))
                        g.FillPath(brush, path);
                    using (Pen pen = new Pen(Color.FromArgb(hover ? 200 : 110, 255, 210, 150), 1.2f))
                        g.DrawPath(pen, path);
                }
                else if (Primary)
                {
                    Color a = hover ? Theme.GreenLight : Theme.Green;
                    Color b = hover ? Theme.Green : Color.FromArgb(98, 112, 30);
                    if (down) { Color tmp = a; a = b; b = tmp; }
                    using (LinearGradientBrush brush = new LinearGradientBrush(new RectangleF(0, 0, Width, Height), a, b, 90))
                        g.FillPath(brush, path);
                }
                else
                {
                    // Pressed falls back to the idle Card colour, so a press shows only as the
                    // hover highlight disappearing.
                    using (SolidBrush bg = new SolidBrush(down ? Theme.Card : (hover ? Theme.CardHover : Theme.Card)))
                        g.FillPath(bg, path);
                    using (Pen pen = new Pen(hover ? Theme.GreenLight : Theme.Border, hover ? 1.5f : 1f))
                        g.DrawPath(pen, path);
                }
            }

            // pad is the x where text starts. The icon branches below move it past the icon.
            float pad = Theme.S(16);
            if (Icon != Glyph.None)
            {
                // The icon fills the height minus margins. For instance, with Height 64 and S(24)
                // returning 24, the icon is 40.
                float iconSize = Height - Theme.S(24);
                if (Icon == Glyph.Picture)
                {
                    // Picture draws a 1.6:1 thumbnail anchored at S(12) from the top, not
                    // vertically centred like the tile.
                    float w = iconSize * 1.6f;
                    RectangleF rr = new RectangleF(Theme.S(12), Theme.S(12), w, iconSize);
                    using (GraphicsPath path = Theme.Round(rr, Theme.S(6)))
                    {
                        // Saving and restoring the graphics state limits the rounded clip to the
                        // cover image, so the border and text afterwards are not clipped.
                        GraphicsState st = g.Save();
                        g.SetClip(path);
                        Theme.DrawCover(g, Res.Img("bg.png"), rr, 0.45f);
                        g.Restore(st);
                        using (Pen p = new Pen(Color.FromArgb(70, 255, 255, 255)))
                            g.DrawPath(p, path);
                    }
                    pad = rr.Right + Theme.S(14);
                }
                else
                {
                    RectangleF tile = new RectangleF(Theme.S(12), (Height - iconSize) / 2f, iconSize, iconSize);
                    using (GraphicsPath gp = Theme.Round(tile, Theme.S(8)))
                    using (SolidBrush tb = new SolidBrush(Primary || OrangeStyle ? Color.FromArgb(45, 0, 0, 0) : Color.FromArgb(10, 255, 255, 255)))
                        g.FillPath(tb, gp);
                    // Shrinking each side by 24% leaves the glyph at 52% of the tile. A 40 tile
                    // loses 9.6 per side and gives 20.8.
                    RectangleF ir = RectangleF.Inflate(tile, -iconSize * 0.24f, -iconSize * 0.24f);
                    // IconName takes precedence over the built-in glyphs, but it is only reached
                    // when Icon is neither None nor Picture.
                    if (IconName != null)
                    {
                        Icons.Draw(g, IconName, ir, IconColor);
                    }
                    else if (Icon == Glyph.Moon)
                        Theme.DrawMoon(g, ir, Color.FromArgb(200, 215, 255));
                    else if (Icon == Glyph.Sun)
                        Theme.DrawSun(g, ir, Theme.Warn);
                    else if (Icon == Glyph.Lock)
                        Theme.DrawLock(g, ir, Color.White);
                    else if (Icon == Glyph.Logout)
                        Theme.DrawLock(g, ir, Theme.Muted);
                    else if (Icon == Glyph.Download)
                    {
                        using (Pen p = new Pen(Theme.GreenLight, Math.Max(1.6f, ir.Width * 0.13f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        {
                            float cx = ir.X + ir.Width / 2;
                            // The shaft stops at 68% of the height and the chevron tip sits at
                            // 70%, so the round caps merge. The last line is the tray at the
                            // bottom.
                            g.DrawLine(p, cx, ir.Y, cx, ir.Y + ir.Height * 0.68f);
                            g.DrawLines(p, new PointF[] { new PointF(cx - ir.Width * 0.30f, ir.Y + ir.Height * 0.40f), new PointF(cx, ir.Y + ir.Height * 0.70f), new PointF(cx + ir.Width * 0.30f, ir.Y + ir.Height * 0.40f) });
                            g.DrawLine(p, ir.X + ir.Width * 0.08f, ir.Bottom, ir.Right - ir.Width * 0.08f, ir.Bottom);
                        }
                    }
                    else if (Icon == Glyph.Folder)
                    {
                        RectangleF tabR = new RectangleF(ir.X, ir.Y + ir.Height * 0.12f, ir.Width * 0.5f, ir.Height * 0.22f);
                        RectangleF bodyR = new RectangleF(ir.X, ir.Y + ir.Height * 0.26f, ir.Width, ir.Height * 0.6f);
                        using (SolidBrush fb = new SolidBrush(Color.FromArgb(200, Theme.Cyan)))
                        {
                            using (GraphicsPath gp = Theme.Round(tabR, ir.Width * 0.06f)) g.FillPath(fb, gp);
                            using (GraphicsPath gp = Theme.Round(bodyR, ir.Width * 0.08f)) g.FillPath(fb, gp);
                        }
                    }
                    else if (Icon == Glyph.Tool)
                    {
                        float cx = ir.X + ir.Width / 2, cy = ir.Y + ir.Height / 2;
                        float gear = ir.Width * 0.30f;
                        using (SolidBrush nb = new SolidBrush(Theme.Warn))
                        {
                            // Eight square teeth are placed at 45° steps on a circle of 1.3 times
                            // the gear radius. The solid disk and a Card-coloured hole are drawn
                            // over them.
                            for (int i = 0; i < 8; i++)
                            {
                                double ang = i * Math.PI / 4;
                                float tx = cx + (float)Math.Cos(ang) * gear * 1.30f;
                                float ty = cy + (float)Math.Sin(ang) * gear * 1.30f;
                                g.FillRectangle(nb, tx - ir.Width * 0.055f, ty - ir.Width * 0.055f, ir.Width * 0.11f, ir.Width * 0.11f);
                            }
                        }
                        using (SolidBrush rb = new SolidBrush(Theme.Warn)) g.FillEllipse(rb, cx - gear, cy - gear, gear * 2, gear * 2);
                        using (SolidBrush hb = new SolidBrush(Theme.Card)) g.FillEllipse(hb, cx - gear * 0.5f, cy - gear * 0.5f, gear, gear);
                    }
                    else if (Icon == Glyph.Help)
                    {
                        Color c = OrangeStyle ? Color.White : Theme.Cyan;
                        using (Pen p = new Pen(c, Math.Max(1.5f, ir.Width * 0.10f))) g.DrawEllipse(p, ir);
                        // The font size is in pixels, at 62% of the glyph box height, so the
                        // question mark scales with the tile.
                        using (Font hf = new Font("Segoe UI", ir.Height * 0.62f, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (SolidBrush hb = new SolidBrush(c))
                            g.DrawString("?", hf, hb, ir, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    }
                    // Text starts S(14) right of the tile, whatever glyph was drawn.
                    pad = tile.Right + Theme.S(14);
                }
            }

            Color titleCol = Enabled ? Theme.Text : Theme.Muted;
            string title = Busy ? BusyText : Title;
            // The single-line layout is used when there is no subtitle or while Busy, so the busy
            // text never sits above a stale subtitle.
            if (string.IsNullOrEmpty(Sub) || Busy)
            {
                using (Font tf = Theme.FS(TitlePt * Theme.K))
                using (SolidBrush tb = new SolidBrush(titleCol))
                {
                    // Without an icon, the title is centred across the whole control. With an
                    // icon, it is left-aligned from pad with an S(10) right margin.
                    StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = Icon == Glyph.None ? StringAlignment.Center : StringAlignment.Near };
                    RectangleF layout = Icon == Glyph.None ? new RectangleF(0, 0, Width, Height) : new RectangleF(pad, 0, Width - pad - Theme.S(10), Height);
                    g.DrawString(title, tf, tb, layout, sf);
                }
            }
            else
            {
                // The two-line layout uses a fixed 11.5 title size and ignores TitlePt.
                using (Font tf = Theme.FS(11.5f * Theme.K))
                using (Font sub = Theme.F(9f * Theme.K, FontStyle.Regular))
                using (SolidBrush tb = new SolidBrush(titleCol))
                using (SolidBrush subCol = new SolidBrush(OrangeStyle ? Color.FromArgb(235, 255, 240, 220) : Theme.Muted))
                {
                    float t1 = tf.GetHeight(g), s1 = sub.GetHeight(g);
                    // Centres the title and subtitle together. For example, Height 64, t1 20 and
                    // s1 16 give top 14.
                    float top = (Height - t1 - s1) / 2;
                    g.DrawString(title, tf, tb, pad, top);
                    // The subtitle rectangle is only s1 + 2 tall, so longer text is clipped to one
                    // line instead of overflowing.
                    g.DrawString(Sub, sub, subCol, new RectangleF(pad + 1, top + t1, Width - pad - Theme.S(10), s1 + 2));
                }
                if (ShowCheck)
                {
                    float bx = Theme.S(22);
                    // The checkbox is a square S(22) side, right-aligned S(16) from the edge and
                    // vertically centred.
                    RectangleF box = new RectangleF(Width - bx - Theme.S(16), (Height - bx) / 2f, bx, bx);
                    using (GraphicsPath gp = Theme.Round(box, Theme.S(5)))
                    {
                        using (SolidBrush bgb = new SolidBrush(Checked ? Theme.Green : Color.FromArgb(14, 255, 255, 255))) g.FillPath(bgb, gp);
                        using (Pen pen = new Pen(Checked ? Theme.GreenLight : Theme.Border, 1.4f)) g.DrawPath(pen, gp);
                    }
                    if (Checked)
                    {
                        using (Pen pen = new Pen(Color.White, Math.Max(1.6f, bx * 0.13f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                            g.DrawLines(pen, new PointF[] { new PointF(box.X + bx * 0.24f, box.Y + bx * 0.52f), new PointF(box.X + bx * 0.43f, box.Y + bx * 0.72f), new PointF(box.X + bx * 0.78f, box.Y + bx * 0.30f) });
                    }
                }
                else
                    using (Pen p = new Pen(OrangeStyle ? Color.White : (hover ? Theme.GreenLight : Theme.Muted), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        // The chevron points right, with its tip at Width minus S(22). It spans
                        // 2·s vertically around the centre line.
                        float x = Width - Theme.S(22);
                        float cy = Height / 2f;
                        float s = Theme.S(5);
                        g.DrawLines(p, new PointF[] { new PointF(x - s / 2, cy - s), new PointF(x + s / 2, cy), new PointF(x - s / 2, cy + s) });
                    }
            }
        }
    }
}
