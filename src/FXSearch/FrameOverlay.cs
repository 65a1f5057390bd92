using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FXSearch
{
  internal class FrameOverlay : Form
  {
    public FrameOverlay()
    {
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
    }

    protected override bool ShowWithoutActivation { get { return true; } }

    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams cp = base.CreateParams;
        cp.ExStyle |= 0x08000080; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
        return cp;
      }
    }

    public void Render(Rectangle bounds, float rad, float stroke, Color color)
    {
      Bounds = bounds;
      BackColor = color;
      using (GraphicsPath outer = Theme.Round(new RectangleF(0, 0, bounds.Width, bounds.Height), rad))
      using (GraphicsPath inner = Theme.Round(new RectangleF(stroke, stroke, bounds.Width - 2 * stroke, bounds.Height - 2 * stroke), Math.Max(1, rad - stroke)))
      using (Region ring = new Region(outer))
      using (Graphics g = CreateGraphics())
      {
        ring.Exclude(inner);
        Native.SetWindowRgn(Handle, ring.GetHrgn(g), true);
      }
    }
  }
}
