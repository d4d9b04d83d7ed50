/*
 * The frame around the token field: a dark field background with a thin blue border.
 */
using System.Drawing;
using System.Windows.Forms;

class TokenPanel : Panel {
 public TokenPanel() { BackColor = Color.FromArgb(17, 34, 53); DoubleBuffered = true; }

 protected override void OnPaint(PaintEventArgs e) {
  base.OnPaint(e);
  using (Pen border = new Pen(Color.FromArgb(54, 83, 113))) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
 }
}
