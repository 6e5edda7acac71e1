/*
 * Turns the bundled SVG brand files into WPF drawings and exports them as bitmaps. Load parses an
 * SVG resource and walks its elements recursively with Draw, supporting only path, circle, rect,
 * polyline and text. Each element draws with a fill and stroke taken from itself or its direct
 * parent. The frozen DrawingImage result feeds the window logos, PNG frames for a multi-size
 * Windows .ico file, PNG files for the macOS client and the tray icon.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Sytalio.Windows;
public static class BrandAssets
{
    public static DrawingImage Logo => Load("logo-horizontal-light.svg");
    public static DrawingImage Mark => Load("mark-transparent.svg");
    public static DrawingImage Devices => Load("icon-devices.svg");
    public static DrawingImage Globe => Load("icon-globe.svg");
    /// <summary>
    /// The viewBox must be four numbers separated by single spaces. For example "0 0 24 24" becomes
    /// the base rectangle (0,0,24,24), which sets the image's coordinate space.
    /// </summary>
    public static DrawingImage Load(string name)
    {
        using var raw = Application.GetResourceStream(new Uri("Brand/" + name, UriKind.Relative)).Stream;
        var svg = XDocument.Load(raw).Root!;
        var view = svg.Attribute("viewBox")!.Value.Split(' ').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        var group = new DrawingGroup();
        using (var drawing = group.Open())
        {
            // A transparent base rectangle keeps the drawing bounds equal to the viewBox.
            drawing.DrawRectangle(Brushes.Transparent, null, new Rect(view[0], view[1], view[2], view[3]));
            Draw(svg, drawing, null);
        }
        // Freezing makes the drawing and image read-only, so WPF can share them without tracking
        // changes. Each call to a property such as Logo still builds a new image.
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
    /// <summary>
    /// A looks up an attribute on the element, then on its direct parent only, then uses the
    /// fallback. Grandparent values are not inherited. N strips "px" before parsing, so "2px" reads
    /// as 2.
    /// </summary>
    static void Draw(XElement element, DrawingContext drawing, XElement? parent)
    {
        string A(string name, string fallback = "") => element.Attribute(name)?.Value ?? parent?.Attribute(name)?.Value ?? fallback;
        double N(string name, string fallback = "0") => double.Parse(A(name, fallback).Replace("px", ""), CultureInfo.InvariantCulture);
        var fill = Paint(A("fill"));
        var stroke = Paint(A("stroke"));
        var pen = stroke == null
            ? null
            : new Pen(stroke, N("stroke-width", "1"))
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
        switch (element.Name.LocalName)
        {
            case "path": drawing.DrawGeometry(fill, pen, Geometry.Parse(A("d"))); break;
            case "circle": drawing.DrawEllipse(fill, pen, new Point(N("cx"), N("cy")), N("r"), N("r")); break;
            // The same rx value is used for both corner radii; ry is not read.
            case "rect": drawing.DrawRoundedRectangle(fill, pen, new Rect(N("x"), N("y"), N("width"), N("height")), N("rx"), N("rx")); break;
            case "polyline":
                var geometry = new StreamGeometry();
                // A points value of "0,0 10,5 20,0" becomes [0,0,10,5,20,0]. The figure starts at
                // (0,0) and draws lines to (10,5) and (20,0). The figure is left open and
                // unfilled.
                var values = A("points").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(new Point(values[0], values[1]), false, false);
                    for (var index = 2; index < values.Length; index += 2) context.LineTo(new Point(values[index], values[index + 1]), true, false);
                }
                drawing.DrawGeometry(fill, pen, geometry);
                break;
            case "text":
                // This whole-string FormattedText is used only for its Baseline. SVG y marks the
                // text baseline, while DrawText places the top-left corner, so y minus Baseline
                // aligns them.
                var formatted = new FormattedText(element.Value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(Font, FontStyles.Normal, A("font-weight") == "700" ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), N("font-size"), fill, 1);
                var cursor = N("x");
                // Each character is drawn on its own, so that letter-spacing can be added after
                // each advance width.
                foreach (var ch in element.Value)
                {
                    var oneCharacter = new FormattedText(ch.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface(Font, FontStyles.Normal, A("font-weight") == "700" ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), N("font-size"), fill, 1);
                    drawing.DrawText(oneCharacter, new Point(cursor, N("y") - formatted.Baseline));
                    cursor += oneCharacter.WidthIncludingTrailingWhitespace + N("letter-spacing");
                }
                break;
        }
        foreach (var child in element.Elements()) Draw(child, drawing, element);
    }
    /// <summary>
    /// Renders favicon.svg stretched to size by size pixels at 96 DPI and returns the encoded PNG
    /// bytes.
    /// </summary>
    static byte[] IconPng(int size)
    {
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen()) drawing.DrawImage(Load("favicon.svg"), new Rect(0, 0, size, size));
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint handle);
    /// <summary>
    /// Writes an ICO container that holds PNG frames. The 6-byte header is reserved 0, type 1 and
    /// the image count. Then comes one 16-byte directory entry per size, and then the PNG data in
    /// the same order. With seven sizes the first image starts at 6 + 16 × 7 = 118. Each later
    /// offset adds the byte length of the previous frame.
    /// </summary>
    public static void ExportIcon(string path)
    {
        int[] sizes = { 16, 24, 32, 48, 64, 128, 256 };
        var frames = sizes.Select(IconPng).ToArray();
        using var output = new BinaryWriter(File.Create(path));
        output.Write((ushort)0); output.Write((ushort)1); output.Write((ushort)sizes.Length);
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)
        {
            // The ICO width and height fields are single bytes, so 256 is stored as 0.
            output.Write((byte)(sizes[i] == 256 ? 0 : sizes[i])); output.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
            // These are the colour count (0), reserved (0), colour planes (1) and bits per pixel
            // (32).
            output.Write((byte)0); output.Write((byte)0); output.Write((ushort)1); output.Write((ushort)32);
            output.Write(frames[i].Length); output.Write(offset); offset += frames[i].Length;
        }
        foreach (var frame in frames) output.Write(frame);
    }

    /// <summary>Export the same vector brand as native artwork for the macOS client.</summary>
    public static void ExportMacBrand(string directory)
    {
        Directory.CreateDirectory(directory);
        (string file, string svg, int w, int h)[] exports =
        {
            ("logo.png", "logo-horizontal-light.svg", 1400, 360),
            ("icon.png", "favicon.svg", 1024, 1024),
        };
        // Each SVG is stretched to the fixed pixel size given, so the logo's 1400×360 target
        // should match its viewBox proportions to avoid distortion.
        foreach (var export in exports)
        {
            var visual = new DrawingVisual();
            using (var drawing = visual.RenderOpen())
                drawing.DrawImage(Load(export.svg), new Rect(0, 0, export.w, export.h));
            var bitmap = new RenderTargetBitmap(export.w, export.h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(directory, export.file));
            encoder.Save(file);
        }
    }

    /// <summary>
    /// GetHicon creates an unmanaged icon handle that an Icon from FromHandle does not own. The
    /// clone is returned, and the handle is destroyed in finally.
    /// </summary>
    public static System.Drawing.Icon TrayIcon()
    {
        using var stream = new MemoryStream(IconPng(32));
        using var bitmap = new System.Drawing.Bitmap(stream);
        var handle = bitmap.GetHicon();
        try
        {
            using var icon = System.Drawing.Icon.FromHandle(handle);
            return (System.Drawing.Icon)icon.Clone();
        }
        finally { DestroyIcon(handle); }
    }

    /// <summary>
    /// Loads the Lato family from the Brand/Fonts resources through a pack URI; text elements use
    /// it.
    /// </summary>
    public static FontFamily Font { get; } = new(new Uri("pack://application:,,,/"), "./Brand/Fonts/#Lato");
    /// <summary>
    /// A missing attribute comes back as "" from A's default, so a missing value and "none" both
    /// mean no fill or no stroke. Other values such as "#fff" or named colours go through
    /// BrushConverter.
    /// </summary>
    internal static Brush? Paint(string value) => value is "none" or "" ? null : (Brush)new BrushConverter().ConvertFromInvariantString(value)!;
}
