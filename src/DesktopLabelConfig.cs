using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalriZa
{
    /// <summary>Dialog „Desktop-Text (Name)“: Text, Größe, Farbe, an/aus und Vordergrund aus Settings</summary>
    class DesktopLabelConfig : Form
    {
        /// <summary>True, wenn „Übernehmen“ gespeichert hat</summary>
        public bool Applied;
        readonly TextBox text;
        readonly NumericUpDown size;
        readonly CheckBox enabled, topmost;
        Color color;

        public DesktopLabelConfig()
        {
            Text = "TalriZa – Desktop-Text"; BackColor = Theme.Bg; ForeColor = Theme.Text;
            Icon = Res.AppIcon(new Size(32, 32)); AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(Theme.S(460), Theme.S(380));
            Font = Theme.F(9.5f * Theme.K);
            color = Settings.LabelColor;

            text = new TextBox { Multiline = true, Text = Settings.LabelText.Replace("\r", string.Empty).Replace("\n", "\r\n"), BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Location = new Point(Theme.S(20), Theme.S(40)), Size = new Size(Theme.S(420), Theme.S(80)) };
            Controls.Add(text);

            size = new NumericUpDown { Minimum = 10, Maximum = 140, Value = Math.Max(10, Math.Min(140, Settings.LabelSizePx)), BackColor = Theme.Card, ForeColor = Theme.Text, Location = new Point(Theme.S(200), Theme.S(136)), Width = Theme.S(80) };
            Controls.Add(size);

            FlatButton colorBtn = new FlatButton { Title = "Farbe wählen", TitlePt = 9.5f, Location = new Point(Theme.S(300), Theme.S(132)), Size = new Size(Theme.S(140), Theme.S(34)) };
            colorBtn.Click += delegate
            {
                using (ColorDialog cd = new ColorDialog { Color = color, FullOpen = true })
                    if (cd.ShowDialog(this) == DialogResult.OK) { color = cd.Color; Invalidate(); }
            };
            text.TextChanged += delegate { Invalidate(); };
            size.ValueChanged += delegate { Invalidate(); };
            Controls.Add(colorBtn);

            enabled = new CheckBox { Text = "Desktop-Text anzeigen", Checked = Settings.LabelEnabled, ForeColor = Theme.Text, AutoSize = true, Location = new Point(Theme.S(20), Theme.S(186)) };
            topmost = new CheckBox { Text = "Immer im Vordergrund (auch über Fenstern)", Checked = Settings.LabelTopmost, ForeColor = Theme.Text, AutoSize = true, Location = new Point(Theme.S(20), Theme.S(216)) };
            Controls.Add(enabled); Controls.Add(topmost);

            FlatButton ok = new FlatButton { Title = "Übernehmen", Primary = true, Location = new Point(Theme.S(20), Theme.S(316)), Size = new Size(Theme.S(205), Theme.S(44)) };
            FlatButton cancel = new FlatButton { Title = "Abbrechen", Location = new Point(Theme.S(235), Theme.S(316)), Size = new Size(Theme.S(205), Theme.S(44)) };
            ok.Click += delegate { Apply(); };
            cancel.Click += delegate { Close(); };
            Controls.Add(ok); Controls.Add(cancel);
        }

        void Apply()
        {
            Settings.LabelText = text.Text.Replace("\r", string.Empty);
            Settings.LabelSizePx = (int)size.Value;
            Settings.LabelColor = color;
            Settings.LabelEnabled = enabled.Checked;
            Settings.LabelTopmost = topmost.Checked;
            DeskLabel.Apply();
            Applied = true;
            Close();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try { int v = 1; Native.DwmSetWindowAttribute(Handle, 20, ref v, 4); } catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics; Theme.Hq(g);
            g.ScaleTransform(Theme.K, Theme.K);
            using (Font f = Theme.F(9.5f)) using (SolidBrush mu = new SolidBrush(Theme.Muted)) using (SolidBrush tx = new SolidBrush(Theme.Text))
            {
                g.DrawString("Text unten rechts auf dem Desktop (mehrere Zeilen möglich):", f, mu, 18, 16);
                g.DrawString("Schriftgröße (Pixel):", f, tx, 18, 140);
                g.DrawString("Vorschau", f, mu, 18, 246);
            }
            // Vorschau in der gewählten Farbe auf dunklem Grund, höchstens 22 px hoch
            RectangleF pv = new RectangleF(20, 266, 420, 38), pt = RectangleF.Inflate(pv, -8, 0);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 48, 66))) g.FillRectangle(b, pv);
            using (Font f = new Font("Segoe UI", Math.Min(22, (float)size.Value), FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(color))
                g.DrawString(text.Text.Replace("\r", string.Empty).Replace("\n", "  "), f, b, pt, new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
        }
    }
}
