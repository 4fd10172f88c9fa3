/*
 * Renders a WPF element into a PNG file. It lays the element out, paints a background and then the
 * element through a VisualBrush onto a DrawingVisual, mirroring it horizontally when rtl is set,
 * then rasterizes that at 144 DPI and writes the encoded PNG, creating the target folder first.
 */
namespace BelreVel;

public static class DesignCapture
{
    public static void Write(System.Windows.FrameworkElement view, bool rtl, System.Windows.Media.Brush background, string path)
    {
        // Runs any pending measure and arrange so ActualWidth and ActualHeight hold the current
        // size rather than stale or zero values.
        view.UpdateLayout();
        var width = view.ActualWidth;
        var height = view.ActualHeight;
        var bounds = new System.Windows.Rect(0, 0, width, height);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(background, null, bounds);
            if (rtl)
            {
                // Flips around the vertical centre line so x maps to width minus x; the background
                // is drawn before the push, so only the element is mirrored.
                context.PushTransform(new System.Windows.Media.ScaleTransform(-1, 1, width / 2, 0));
            }

            context.DrawRectangle(new System.Windows.Media.VisualBrush(view)
            {
                ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Viewbox = bounds,
                Stretch = System.Windows.Media.Stretch.Fill
            }, null, bounds);
            if (rtl)
            {
                context.Pop();
            }
        }

        // 144 DPI is 1.5 times the 96 DPI unit, so pixel size scales by 1.5: a 400 by 300 view
        // gives a 600 by 450 bitmap.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(width * 1.5), (int)(height * 1.5), 144, 144, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        using var stream = System.IO.File.Create(path);
        encoder.Save(stream);
    }
}
