/*
 * The "remember token" check box, painted for the dark window: a bordered square, filled blue with
 * a white tick when checked, and the text in the control's ForeColor.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class TokenCheckBox : CheckBox {
 protected override void OnPaint(PaintEventArgs e) {
  Graphics g = e.Graphics;
  g.Clear(Parent != null ? Parent.BackColor : VisualTheme.Background);
  g.SmoothingMode = SmoothingMode.AntiAlias;
  Rectangle square = new Rectangle(1, (Height - 18) / 2, 18, 18);
  using (SolidBrush fill = new SolidBrush(Checked ? Color.FromArgb(20, 115, 210) : Color.FromArgb(17, 34, 53))) g.FillRectangle(fill, square);
  using (Pen border = new Pen(Color.FromArgb(84, 120, 158))) g.DrawRectangle(border, square);
  if (Checked) using (Pen tick = new Pen(Color.White, 2.0f)) g.DrawLines(tick, new[] { new Point(square.X + 4, square.Y + 9), new Point(square.X + 8, square.Y + 13), new Point(square.X + 14, square.Y + 5) });
  TextRenderer.DrawText(g, Text, Font, new Rectangle(28, 0, Width - 28, Height), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
 }
}
