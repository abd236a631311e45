/*
 * Panel that shows one of several groups of controls at a time and paints its own page title, a
 * row of page dots and left/right arrows. ShowPage clamps the index, hides the controls of every
 * other page and repaints. OnPaint rebuilds the hit rectangles for the dots and arrows, which the
 * mouse handlers then read, so clicks and hover only work after a first paint. Pages and
 * PageTitles are parallel lists indexed by page number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalriZa
{
    /// <summary>Mehrseitiger Admin-Bereich: Punkte-Pager in der Fußzeile mit Pfeil-Navigation</summary>
    class AdminPanel : Panel
    {
        public int Page;
        /// <summary>
        /// Scaled through Theme.S on every paint, like all other offsets in this panel.
        /// </summary>
        public int PagerY; /* Design-Pixel ab oben: Punkte-/Pfeilzeile */
        /// <summary>
        /// May be shorter than Pages; a page without a title simply gets no heading.
        /// </summary>
        public List<string> PageTitles = new List<string>();
        public List<List<Control>> Pages = new List<List<Control>>();
        private readonly List<Rectangle> dotRects = new List<Rectangle>();
        private Rectangle prevRect, nextRect;

        public AdminPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        public void ShowPage(int p)
        {
            if (Pages.Count == 0) return;
            // Clamping keeps out-of-range requests valid: with three pages, 5 shows page 2 and -1
            // shows page 0.
            Page = Math.Max(0, Math.Min(Pages.Count - 1, p));
            for (int i = 0; i < Pages.Count; i++)
                foreach (Control c in Pages[i]) c.Visible = (i == Page);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            g.Clear(BackColor);
            /* eigener Seitentitel mit Trennlinie */
            if (Page < PageTitles.Count)
                using (Font tf = Theme.FS(8.5f * Theme.K))
                using (SolidBrush tb = new SolidBrush(Theme.GreenLight))
                using (Pen p = new Pen(Theme.Border))
                {
                    string title = PageTitles[Page].ToUpperInvariant();
                    float ty = Theme.S(6);
                    g.DrawString(title, tf, tb, Theme.S(20), ty);
                    float tw = g.MeasureString(title, tf).Width;
                    // The divider runs from 6 scaled pixels right of the title to 20 from the
                    // right edge, at about mid-height of the text.
                    g.DrawLine(p, Theme.S(20) + tw + Theme.S(6), ty + Theme.S(9), Width - Theme.S(20), ty + Theme.S(9));
                }
            /* Punkte-Pager */
            dotRects.Clear();
            // At least one dot is drawn even when no pages exist.
            int n = Math.Max(1, Pages.Count);
            int py = Theme.S(PagerY), cx = Width / 2;
            int ds = Theme.S(9), gap = Theme.S(18);
            // Centres the dot row: with three pages and S(18) = 18, the dots sit at cx-18, cx and
            // cx+18.
            int startX = cx - (n - 1) * gap / 2;
            using (SolidBrush onB = new SolidBrush(Theme.GreenLight), offB = new SolidBrush(Theme.Border))
                for (int i = 0; i < n; i++)
                {
                    Rectangle d = new Rectangle(startX + i * gap - ds / 2, py - ds / 2, ds, ds);
                    g.FillEllipse(i == Page ? onB : offB, d);
                    // The hit area is the dot grown by 5 scaled pixels left and right and by 7 up
                    // and down, so the small dots are easier to click.
                    dotRects.Add(new Rectangle(d.X - Theme.S(5), d.Y - Theme.S(7), ds + Theme.S(10), ds + Theme.S(14)));
                }
            /* Pfeile */
            prevRect = new Rectangle(Theme.S(14), py - Theme.S(16), Theme.S(44), Theme.S(32));
            nextRect = new Rectangle(Width - Theme.S(58), py - Theme.S(16), Theme.S(44), Theme.S(32));
            // Each arrow is drawn in the border colour when it cannot move further, at the first
            // or last page.
            using (Pen pp = new Pen(Page > 0 ? Theme.Text : Theme.Border, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                int ax = prevRect.X + Theme.S(24), ay = prevRect.Y + prevRect.Height / 2, l = Theme.S(6);
                // The three points form a chevron opening to the right, i.e. pointing left; the
                // next arrow below mirrors it.
                g.DrawLines(pp, new[] { new Point(ax + l / 2, ay - l), new Point(ax - l / 2, ay), new Point(ax + l / 2, ay + l) });
            }
            using (Pen pn = new Pen(Page < n - 1 ? Theme.Text : Theme.Border, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                int ax = nextRect.X + Theme.S(20), ay = nextRect.Y + nextRect.Height / 2, l = Theme.S(6);
                g.DrawLines(pn, new[] { new Point(ax - l / 2, ay - l), new Point(ax + l / 2, ay), new Point(ax - l / 2, ay + l) });
            }
            using (Font hf = Theme.F(7.5f * Theme.K, FontStyle.Regular))
            using (SolidBrush hb = new SolidBrush(Theme.Muted))
                g.DrawString("Seite " + (Page + 1) + " / " + n + "   ·   Tasten 1-" + n,
                    hf, hb, new RectangleF(0, py + Theme.S(9), Width, Theme.S(14)), new StringFormat { Alignment = StringAlignment.Center });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The hand cursor appears only over an arrow that can still move or over any dot.
            bool h = (Page > 0 && prevRect.Contains(e.Location)) || (Page < Pages.Count - 1 && nextRect.Contains(e.Location));
            foreach (Rectangle r in dotRects) if (r.Contains(e.Location)) h = true;
            Cursor = h ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Arrows take precedence over dots; a click on the muted left arrow at page 0 still
            // calls ShowPage, which clamps and repaints without change. Clicks outside all areas
            // reach the base handler.
            if (prevRect.Contains(e.Location)) { ShowPage(Page - 1); return; }
            if (nextRect.Contains(e.Location)) { ShowPage(Page + 1); return; }
            for (int i = 0; i < dotRects.Count; i++)
                if (dotRects[i].Contains(e.Location)) { ShowPage(i); return; }
            base.OnMouseClick(e);
        }
    }
}
