using System.Drawing.Drawing2D;

namespace ProSimGsxBridge.Tray;

internal static class BridgeTheme
{
    public static readonly Color Window = Color.FromArgb(240, 244, 247);
    public static readonly Color Surface = Color.White;
    public static readonly Color Border = Color.FromArgb(205, 214, 222);

    /// <summary>The caller disposes the path.</summary>
    public static GraphicsPath RoundedRectangle(Rectangle rectangle, int radius)
    {
        var diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height)));
        var path = new GraphicsPath();
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

internal static class BridgeIcon
{
    private static readonly Lazy<Icon> Icon = new(() =>
    {
        using var stream = typeof(BridgeIcon).Assembly.GetManifestResourceStream("ProSimGsxBridge.Tray.BridgeIcon.ico")!;
        return new Icon(stream);
    });

    /// <summary>The application's icon, shared: callers must not dispose it.</summary>
    public static Icon Window => Icon.Value;
}

internal static class ProductVersion
{
    /// <summary>The assembly's version as "major.minor.patch".</summary>
    public static string Current { get; } = typeof(ProductVersion).Assembly.GetName().Version!.ToString(3);
}
