/*
 * Builds a PDF by drawing each page into a GDI+ bitmap at three times the point size, then wraps
 * every bitmap as one full-page image. Callers give coordinates in points with the origin at the
 * bottom-left. Each drawing method flips y against the page height and scales to pixels before
 * drawing on the most recently added page. Build then numbers the catalog, page tree, page,
 * content and image objects. It writes them with a cross-reference table whose byte offsets are
 * recorded as each object is written.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace CynoVan.AzureSigningProgram;

internal sealed class SimplePdfDocument : IDisposable
{
    private const int RasterScale = 3;
    private readonly double _width;
    private readonly double _height;
    private readonly Image? _logo;
    private readonly List<Bitmap> _pages = [];
    /// <summary>
    /// Every drawing call targets the last bitmap in the list. The constructor always adds one
    /// page, so this is valid as soon as construction ends.
    /// </summary>
    private Bitmap Page => _pages[^1];

    public SimplePdfDocument(double width, double height, byte[]? logo)
    {
        _width = width;
        _height = height;
        if (logo != null && logo.Length > 0)
        {
            try
            {
                // The image is copied into a new Bitmap, so it no longer depends on the stream
                // that is disposed at the end of this block.
                using var stream = new MemoryStream(logo, writable: false);
                using var image = Image.FromStream(stream);
                _logo = new Bitmap(image);
            }
            catch
            {
                // Undecodable logo bytes are ignored, which leaves HasLogo false and turns
                // DrawImage into a no-op.
                _logo = null;
            }
        }

        AddPage();
    }

    public bool HasLogo => _logo != null;

    public void AddPage()
    {
        // A 595×842 point page becomes a 1785×2526 pixel bitmap; checked casts throw instead of
        // wrapping on absurd sizes.
        var bitmap = new Bitmap(
            checked((int)Math.Round(_width * RasterScale)),
            checked((int)Math.Round(_height * RasterScale)),
            PixelFormat.Format24bppRgb);
        bitmap.SetResolution(72 * RasterScale, 72 * RasterScale);
        using var graphics = CreateGraphics(bitmap);
        // Clearing gives the page a white background rather than the bitmap's initial pixels.
        graphics.Clear(Color.White);
        _pages.Add(bitmap);
    }

    public void Text(double x, double y, string text, double size, bool bold,
        double r, double g, double b, bool mono = false)
    {
        using var graphics = CreateGraphics(Page);
        using var font = CreateFont(mono, bold, size);
        using var brush = new SolidBrush(ToColor(r, g, b));
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
        format.Trimming = StringTrimming.None;
        // y is measured from the bottom, and the text box's top edge is placed size*1.16 above it.
        // With height 842, y 100 and size 10, the top is 730.4 points down, which is Scale 2191
        // pixels.
        graphics.DrawString(text, font, brush, new PointF(Scale(x), Scale(_height - y - size * 1.16)), format);
    }

    public void FillRectangle(double x, double y, double width, double height, double r, double g, double b)
    {
        using var graphics = CreateGraphics(Page);
        using var brush = new SolidBrush(ToColor(r, g, b));
        graphics.FillRectangle(brush, Scale(x), Scale(_height - y - height), Scale(width), Scale(height));
    }

    public void FillRoundedApprox(double x, double y, double width, double height, double r, double g, double b)
    {
        using var graphics = CreateGraphics(Page);
        using var brush = new SolidBrush(ToColor(r, g, b));
        var rect = new RectangleF(Scale(x), Scale(_height - y - height), Scale(width), Scale(height));
        // The corner radius is at most 7 points (21 pixels) and at most half the shorter side, so
        // opposite arcs never overlap on thin shapes.
        float radius = Math.Min(Scale(7), Math.Min(rect.Width, rect.Height) / 2);
        using var path = new GraphicsPath();
        // The four arcs run clockwise from the top-left corner at 180°, 270°, 0° and 90°, and
        // CloseFigure joins the straight edges between them.
        path.AddArc(rect.Left, rect.Top, radius * 2, radius * 2, 180, 90);
        path.AddArc(rect.Right - radius * 2, rect.Top, radius * 2, radius * 2, 270, 90);
        path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(rect.Left, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        graphics.FillPath(brush, path);
    }

    public void Line(double x1, double y1, double x2, double y2, double r, double g, double b, double width)
    {
        using var graphics = CreateGraphics(Page);
        // The pen is at least one pixel wide, so very thin lines still appear after scaling.
        using var pen = new Pen(ToColor(r, g, b), Math.Max(1, Scale(width)));
        graphics.DrawLine(pen, Scale(x1), Scale(_height - y1), Scale(x2), Scale(_height - y2));
    }

    public void DrawImage(double x, double y, double width, double height)
    {
        if (!HasLogo)
        {
            return;
        }

        using var graphics = CreateGraphics(Page);
        var target = new RectangleF(Scale(x), Scale(_height - y - height), Scale(width), Scale(height));
        // Keep the image's aspect ratio and center it in the target box,
        // so a tall mark isn't stretched into a wide bar.
        float scale = Math.Min(target.Width / _logo!.Width, target.Height / _logo.Height);
        // For a 100×50 logo in a 60×60 point box (180×180 px), scale is min(1.8, 3.6) = 1.8,
        // giving 180×90 px offset 45 px down.
        float drawWidth = _logo.Width * scale;
        float drawHeight = _logo.Height * scale;
        var rect = new RectangleF(target.X + (target.Width - drawWidth) / 2, target.Y + (target.Height - drawHeight) / 2, drawWidth, drawHeight);
        graphics.DrawImage(_logo, rect);
    }

    public byte[] Build()
    {
        int pageCount = _pages.Count;
        // Object numbers are list index plus one: 1 is the catalog and 2 the page tree. Page
        // objects start at 3, followed by the content streams and then the images. With two pages
        // this gives pages 3–4, contents 5–6 and images 7–8.
        int pagesObject = 3;
        int contentObject = pagesObject + pageCount;
        int imageObject = contentObject + pageCount;
        string pageRefs = string.Join(" ", Enumerable.Range(pagesObject, pageCount).Select(id => $"{id} 0 R"));
        var objects = new List<byte[]>
        {
            Bytes("<< /Type /Catalog /Pages 2 0 R >>"),
            Bytes($"<< /Type /Pages /Kids [{pageRefs}] /Count {pageCount} >>")
        };

        for (int i = 0; i < pageCount; i++)
        {
            objects.Add(Bytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(_width)} {N(_height)}] " +
                $"/Resources << /XObject << /Im1 {imageObject + i} 0 R >> >> " +
                $"/Contents {contentObject + i} 0 R >>"));
        }

        // Each content stream scales the unit image square to the full page size in points and
        // paints it. These AddRange calls must stay in this order to match the numbering above.
        objects.AddRange(_pages.Select(_ => StreamObject(Bytes($"q {N(_width)} 0 0 {N(_height)} 0 0 cm /Im1 Do Q"))));
        objects.AddRange(_pages.Select(page => ImageObject(ToDeflatedRgb(page), page.Width, page.Height)));

        using var output = new MemoryStream();
        // The second header line uses high-byte characters so readers treat the file as binary.
        Write(output, "%PDF-1.4\n%âãÏÓ\n");
        // The leading 0 stands for object 0, the free entry, and is skipped when the table is
        // written.
        var offsets = new List<long> { 0 };
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(output.Position);
            Write(output, $"{i + 1} 0 obj\n");
            output.Write(objects[i]);
            Write(output, "\nendobj\n");
        }

        long xref = output.Position;
        Write(output, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (long offset in offsets.Skip(1))
        {
            // Each entry is exactly 20 bytes, a ten-digit offset plus generation and type, as the
            // cross-reference format requires.
            Write(output, $"{offset:0000000000} 00000 n \n");
        }
        Write(output, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return output.ToArray();
    }

    private static byte[] StreamObject(byte[] data) =>
        Combine(Bytes($"<< /Length {data.Length} >>\nstream\n"), data, Bytes("\nendstream"));

    public void Dispose()
    {
        foreach (var page in _pages)
        {
            page.Dispose();
        }
        _logo?.Dispose();
    }

    private static Graphics CreateGraphics(Image image)
    {
        // Pixel units with scale 1 make the coordinates from Scale map one to one onto bitmap
        // pixels.
        var graphics = Graphics.FromImage(image);
        graphics.PageUnit = GraphicsUnit.Pixel;
        graphics.PageScale = 1;
        graphics.CompositingQuality = CompositingQuality.HighQuality;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        return graphics;
    }

    private static Font CreateFont(bool mono, bool bold, double size)
    {
        string family = mono ? "Consolas" : "Segoe UI";
        try
        {
            return new Font(family, (float)size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }
        catch
        {
            return new Font(mono ? FontFamily.GenericMonospace : FontFamily.GenericSansSerif, (float)size,
                bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }
    }

    private static byte[] ToDeflatedRgb(Bitmap page)
    {
        var rect = new Rectangle(0, 0, page.Width, page.Height);
        var data = page.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            int sourceStride = Math.Abs(data.Stride);
            var buffer = new byte[sourceStride];
            // GDI+ stores pixels as blue-green-red with rows padded to the stride. Output rows are
            // packed to width*3 bytes in red-green-blue order, as DeviceRGB expects.
            int targetStride = checked(page.Width * 3);
            var raw = new byte[checked(targetStride * page.Height)];
            for (int y = 0; y < page.Height; y++)
            {
                int scanLine = data.Stride >= 0 ? checked(y * data.Stride) : checked((page.Height - 1 - y) * data.Stride);
                Marshal.Copy(IntPtr.Add(data.Scan0, scanLine), buffer, 0, sourceStride);
                int row = checked(y * targetStride);
                for (int x = 0; x < page.Width; x++)
                {
                    int src = x * 3;
                    int target = row + src;
                    raw[target] = buffer[src + 2];
                    raw[target + 1] = buffer[src + 1];
                    raw[target + 2] = buffer[src];
                }
            }
            using var output = new MemoryStream();
            // ZLibStream writes the zlib header that FlateDecode expects. The inner block must
            // close before ToArray so the compressor flushes, and leaveOpen keeps output readable
            // afterwards.
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            {
                zlib.Write(raw, 0, raw.Length);
            }
            return output.ToArray();
        }
        finally
        {
            // The bits are unlocked even if copying or compression throws.
            page.UnlockBits(data);
        }
    }

    private static byte[] ImageObject(byte[] compressedRgb, int width, int height) =>
        Combine(Bytes($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} " +
                      $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Interpolate false /Filter /FlateDecode " +
                      $"/Length {compressedRgb.Length} >>\nstream\n"),
                compressedRgb,
                Bytes("\nendstream"));

    private static byte[] Combine(params byte[][] arrays)
    {
        var result = new byte[arrays.Sum(array => array.Length)];
        int offset = 0;
        foreach (var array in arrays)
        {
            Buffer.BlockCopy(array, 0, result, offset, array.Length);
            offset += array.Length;
        }
        return result;
    }

    /// <summary>
    /// Positions round to whole pixels, e.g. 7 points becomes 21, so placement snaps to a third of
    /// a point.
    /// </summary>
    private static int Scale(double value) => checked((int)Math.Round(value * RasterScale));

    /// <summary>
    /// Channels are clamped to 0–1 before scaling. For example, 0.5 gives 127.5, which rounds to
    /// 128.
    /// </summary>
    private static Color ToColor(double r, double g, double b) =>
        Color.FromArgb(
            255,
            (int)Math.Round(Math.Clamp(r, 0, 1) * 255),
            (int)Math.Round(Math.Clamp(g, 0, 1) * 255),
            (int)Math.Round(Math.Clamp(b, 0, 1) * 255));
    /// <summary>
    /// Invariant culture keeps the decimal point a dot, and at most three decimals appear, e.g.
    /// 595.2756 becomes "595.276".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Latin-1 maps each character to one byte, so string lengths equal the byte counts used for
    /// /Length and for the offsets.
    /// </summary>
    private static byte[] Bytes(string value) => Encoding.Latin1.GetBytes(value);
    private static void Write(Stream stream, string value) => stream.Write(Bytes(value));
}
