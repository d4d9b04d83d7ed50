/*
 * Colours and the plain label shared by the window: the dark blue background, the grey-blue of
 * secondary texts, and labels placed at fixed bounds in that look.
 */
using System.Drawing;
using System.Windows.Forms;

static class VisualTheme {
 public static readonly Color Background = Color.FromArgb(8, 21, 34);
 public static readonly Color Muted = Color.FromArgb(139, 163, 189);

 /// <summary>
 /// The label is only built here; the caller adds it to its parent.
 /// </summary>
 public static Label Label(string text, int x, int y, int width, int height, float size, Color color) {
  Label label = new Label { Text = text, ForeColor = color, Font = new Font("Segoe UI", size), TextAlign = ContentAlignment.MiddleCenter };
  label.SetBounds(x, y, width, height);
  return label;
 }
}
