/*
 * The brand column at the left of the window: a vertical blue gradient with the MiveRex Box name.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class BrandHeader : Control {
 public BrandHeader() { DoubleBuffered = true; }

 protected override void OnPaint(PaintEventArgs e) {
  Graphics g = e.Graphics;
  g.SmoothingMode = SmoothingMode.AntiAlias;
  using (LinearGradientBrush back = new LinearGradientBrush(ClientRectangle, Color.FromArgb(14, 58, 104), Color.FromArgb(6, 16, 28), LinearGradientMode.Vertical)) g.FillRectangle(back, ClientRectangle);
  using (Font brand = new Font("Segoe UI Semibold", 30.0f, FontStyle.Bold)) TextRenderer.DrawText(g, "MiveRex", brand, new Rectangle(0, Height / 2 - 70, Width, 60), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
  using (Font box = new Font("Segoe UI", 18.0f)) TextRenderer.DrawText(g, "B O X", box, new Rectangle(0, Height / 2 - 8, Width, 40), Color.FromArgb(120, 196, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
 }
}
