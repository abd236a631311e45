using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TalriZa
{
    /// <summary>Linien-Symbole nach Namen (Schaltflächen und Config-Listen)</summary>
    static class Icons
    {
        public static void Draw(Graphics g, string name, RectangleF r, Color c)
        {
            float x = r.X, y = r.Y, w = r.Width, h = r.Height;
            using (Pen p = new Pen(c, Math.Max(1.5f, w * 0.1f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush b = new SolidBrush(c))
            {
                switch (name)
                {
                    case "gear":
                        for (int i = 0; i < 8; i++)
                        {
                            double a = i * Math.PI / 4;
                            g.DrawLine(p, x + w / 2 + (float)Math.Cos(a) * w * 0.3f, y + h / 2 + (float)Math.Sin(a) * h * 0.3f, x + w / 2 + (float)Math.Cos(a) * w * 0.48f, y + h / 2 + (float)Math.Sin(a) * h * 0.48f);
                        }
                        g.DrawEllipse(p, x + w * 0.22f, y + h * 0.22f, w * 0.56f, h * 0.56f);
                        break;
                    case "monitor":
                        g.DrawRectangle(p, x, y + h * 0.08f, w, h * 0.62f);
                        g.DrawLine(p, x + w / 2, y + h * 0.7f, x + w / 2, y + h * 0.92f);
                        g.DrawLine(p, x + w * 0.25f, y + h * 0.92f, x + w * 0.75f, y + h * 0.92f);
                        break;
                    case "clipboard":
                        g.DrawRectangle(p, x + w * 0.12f, y + h * 0.1f, w * 0.76f, h * 0.88f);
                        g.FillRectangle(b, x + w * 0.32f, y, w * 0.36f, h * 0.2f);
                        g.DrawLine(p, x + w * 0.3f, y + h * 0.5f, x + w * 0.7f, y + h * 0.5f);
                        g.DrawLine(p, x + w * 0.3f, y + h * 0.72f, x + w * 0.6f, y + h * 0.72f);
                        break;
                    case "rocket":
                        g.DrawPolygon(p, new[] { new PointF(x + w / 2, y), new PointF(x + w * 0.72f, y + h * 0.35f), new PointF(x + w * 0.72f, y + h * 0.75f), new PointF(x + w * 0.28f, y + h * 0.75f), new PointF(x + w * 0.28f, y + h * 0.35f) });
                        g.DrawLine(p, x + w * 0.28f, y + h * 0.6f, x + w * 0.08f, y + h * 0.85f);
                        g.DrawLine(p, x + w * 0.72f, y + h * 0.6f, x + w * 0.92f, y + h * 0.85f);
                        g.DrawLine(p, x + w / 2, y + h * 0.82f, x + w / 2, y + h);
                        break;
                    case "network":
                        g.FillRectangle(b, x + w * 0.36f, y, w * 0.28f, h * 0.26f);
                        g.FillRectangle(b, x, y + h * 0.74f, w * 0.28f, h * 0.26f);
                        g.FillRectangle(b, x + w * 0.72f, y + h * 0.74f, w * 0.28f, h * 0.26f);
                        g.DrawLines(p, new[] { new PointF(x + w * 0.14f, y + h * 0.74f), new PointF(x + w * 0.14f, y + h * 0.5f), new PointF(x + w * 0.86f, y + h * 0.5f), new PointF(x + w * 0.86f, y + h * 0.74f) });
                        g.DrawLine(p, x + w / 2, y + h * 0.26f, x + w / 2, y + h * 0.5f);
                        break;
                    case "pulse":
                        g.DrawLines(p, new[] { new PointF(x, y + h * 0.55f), new PointF(x + w * 0.28f, y + h * 0.55f), new PointF(x + w * 0.42f, y + h * 0.15f), new PointF(x + w * 0.58f, y + h * 0.9f), new PointF(x + w * 0.72f, y + h * 0.55f), new PointF(x + w, y + h * 0.55f) });
                        break;
                    case "battery":
                        g.DrawRectangle(p, x, y + h * 0.25f, w * 0.86f, h * 0.5f);
                        g.FillRectangle(b, x + w * 0.88f, y + h * 0.4f, w * 0.12f, h * 0.2f);
                        g.FillRectangle(b, x + w * 0.1f, y + h * 0.35f, w * 0.45f, h * 0.3f);
                        break;
                    case "list":
                        for (int i = 0; i < 3; i++)
                        {
                            float ly = y + h * (0.15f + i * 0.35f);
                            g.FillEllipse(b, x, ly - w * 0.07f, w * 0.14f, w * 0.14f);
                            g.DrawLine(p, x + w * 0.3f, ly, x + w, ly);
                        }
                        break;
                    case "download":
                        g.DrawLine(p, x + w / 2, y, x + w / 2, y + h * 0.68f);
                        g.DrawLines(p, new[] { new PointF(x + w * 0.2f, y + h * 0.4f), new PointF(x + w / 2, y + h * 0.7f), new PointF(x + w * 0.8f, y + h * 0.4f) });
                        g.DrawLine(p, x + w * 0.08f, y + h, x + w * 0.92f, y + h);
                        break;
                    default:
                        g.FillEllipse(b, x + w * 0.3f, y + h * 0.3f, w * 0.4f, h * 0.4f);
                        break;
                }
            }
        }
    }
}
