/*
 * Shows user-configured text as a click-through overlay in the bottom-right corner of the primary
 * screen's working area. DeskLabel.Apply creates, updates or closes a single DesktopLabelForm
 * according to the current Settings, and it can be called after any settings change. The form
 * draws the text with a dark outline into a 32-bit ARGB bitmap and passes it to
 * UpdateLayeredWindow, so per-pixel transparency comes from the bitmap rather than from normal
 * painting. A timer re-renders the form when the working area changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalriZa
{
    static class DeskLabel
    {
        static DesktopLabelForm form;

        public static void Apply()
        {
            try
            {
                // The label shows only when it is enabled and the text has non-whitespace content.
                // Otherwise any open form is closed and the reference is cleared.
                bool on = Settings.LabelEnabled && !string.IsNullOrWhiteSpace(Settings.LabelText);
                if (on)
                {
                    // A disposed form cannot be shown again, so it is replaced rather than reused.
                    if (form == null || form.IsDisposed) { form = new DesktopLabelForm(); form.Show(); }
                    form.TopMost = Settings.LabelTopmost;
                    form.Render();
                }
                else if (form != null && !form.IsDisposed) { try { form.Close(); } catch { } form = null; }
            }
            catch { }
        }
    }

    class DesktopLabelForm : Form
    {
        public DesktopLabelForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            t.Interval = 4000;
            // Polls every 4 seconds and re-renders only when the working area differs from the one
            // used for the last placement.
            t.Tick += delegate { if (Screen.PrimaryScreen.WorkingArea != lastWa) Render(); };
            t.Start();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Layered gives per-pixel alpha, transparent lets mouse input pass through to
                // windows below, tool window keeps it out of the taskbar and Alt+Tab, and
                // no-activate stops it from taking focus.
                cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE;
                return cp;
            }
        }
        protected override bool ShowWithoutActivation { get { return true; } }

        System.Drawing.Rectangle lastWa;
        readonly Timer t = new Timer();

        public void Render()
        {
            try
            {
                string txt = (Settings.LabelText ?? string.Empty).Replace("\r", string.Empty);
                // Render also hides the form by itself when the text is blank, independently of
                // Apply.
                if (txt.Trim().Length == 0) { Hide(); return; }
                string[] lines = txt.Split('\n');
                // The font size is clamped to the range 10 to 140 pixels, so a setting of 200
                // becomes 140.
                int px = Math.Max(10, Math.Min(140, Settings.LabelSizePx));
                Color c = Settings.LabelColor;

                using (Font font = new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    float width = 1f, lineH;
                    using (Bitmap probe = new Bitmap(1, 1))
                    using (Graphics pg = Graphics.FromImage(probe))
                    {
                        pg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        lineH = font.GetHeight(pg);
                        // The text is measured on a throwaway 1x1 bitmap because the size is
                        // needed before the real bitmap can be allocated. Empty lines are measured
                        // as a single space so they keep their height.
                        foreach (string s in lines) width = Math.Max(width, pg.MeasureString(s.Length == 0 ? " " : s, font).Width);
                    }
                    // Padding grows with the font plus a fixed 6 px and is used on all four sides.
                    // For example, 40 px text gives ceil(8.8) + 6 = 15 px.
                    int padL = (int)Math.Ceiling(px * 0.22) + 6, padR = padL;
                    int w = (int)Math.Ceiling(width) + padL + padR;
                    int h = (int)Math.Ceiling(lineH * lines.Length) + padL + padR;

                    using (Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.Transparent);
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            StringFormat fmt = new StringFormat();
                            // Far alignment right-aligns each line within the width of the widest
                            // line, which matches the right-edge anchoring on screen.
                            fmt.Alignment = StringAlignment.Far;
                            for (int i = 0; i < lines.Length; i++)
                            {
                                RectangleF r = new RectangleF(padL, padL + i * lineH, width, lineH);
                                // Each line is first drawn 24 times in translucent black at every
                                // offset within ±2 px to build an outline. The coloured text is
                                // then drawn on top.
                                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(190, 0, 0, 0)))
                                    for (int sy = -2; sy <= 2; sy++)
                                        for (int sx = -2; sx <= 2; sx++)
                                            if (sx != 0 || sy != 0)
                                                g.DrawString(lines[i], font, shadow, new RectangleF(r.X + sx, r.Y + sy, r.Width, r.Height), fmt);
                                using (SolidBrush b = new SolidBrush(c))
                                    g.DrawString(lines[i], font, b, r, fmt);
                            }
                        }
                        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                        lastWa = wa;
                        int margin = 22;
                        // The location is set before SetBitmap because SetBitmap reads Left and
                        // Top as the destination of the layered window.
                        Location = new Point(wa.Right - w - margin, wa.Bottom - h - margin);
                        Size = new Size(w, h);
                        SetBitmap(bmp, 255);
                    }
                }
                if (!Visible) Show();
            }
            catch { }
        }

        void SetBitmap(Bitmap bmp, byte opacity)
        {
            IntPtr screen = Native.GetDC(IntPtr.Zero), mem = Native.CreateCompatibleDC(screen);
            IntPtr hBmp = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                hBmp = bmp.GetHbitmap(Color.FromArgb(0));
                old = Native.SelectObject(mem, hBmp);
                Native.SIZE size = new Native.SIZE(bmp.Width, bmp.Height);
                Native.POINT src = new Native.POINT(0, 0);
                Native.POINT dst = new Native.POINT(Left, Top);
                // AC_SRC_ALPHA makes the blend use each pixel's own alpha, and the opacity
                // argument is applied on top as a constant alpha.
                Native.BLENDFUNCTION blend = new Native.BLENDFUNCTION { BlendOp = Native.AC_SRC_OVER, BlendFlags = 0, SourceConstantAlpha = opacity, AlphaFormat = Native.AC_SRC_ALPHA };
                Native.UpdateLayeredWindow(Handle, screen, ref dst, ref size, mem, ref src, 0, ref blend, Native.ULW_ALPHA);
            }
            finally
            {
                // The screen DC is released first. The original object is selected back into the
                // memory DC before the bitmap is deleted, so the bitmap is no longer selected when
                // it goes, and the memory DC is deleted last.
                Native.ReleaseDC(IntPtr.Zero, screen);
                if (hBmp != IntPtr.Zero) { Native.SelectObject(mem, old); Native.DeleteObject(hBmp); }
                Native.DeleteDC(mem);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) t.Dispose();
            base.Dispose(disposing);
        }
    }
}
