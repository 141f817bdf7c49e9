/*
 * Paints a panel as a rounded, bordered card; the one-pixel padding keeps child controls inside
 * the outline.
 */
namespace ProSimGsxBridge.Tray;

    internal sealed class RoundedSurface : Panel
    {
        public RoundedSurface()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = BridgeTheme.Window;
            Padding = new Padding(1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the border's right and bottom edges inside the client
            // area, and the radius of 9 scales with DPI.
            using var path = BridgeTheme.RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), LogicalToDeviceUnits(9));
            using var fill = new SolidBrush(BridgeTheme.Surface);
            using var border = new Pen(BridgeTheme.Border, LogicalToDeviceUnits(1));
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(border, path);
        }
    }
