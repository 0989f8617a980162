using System.Drawing.Drawing2D;

namespace CynoVan.AzureSigningProgram;

internal static class Theme
{
    public static readonly Color Navy950 = Color.FromArgb(8, 16, 29);
    public static readonly Color Navy900 = Color.FromArgb(11, 20, 35);
    public static readonly Color Navy800 = Color.FromArgb(17, 31, 51);
    public static readonly Color Navy700 = Color.FromArgb(38, 57, 84);
    public static readonly Color Cyan500 = Color.FromArgb(50, 102, 217);
    public static readonly Color Cyan400 = Color.FromArgb(172, 195, 233);
    public static readonly Color Blue500 = Color.FromArgb(35, 87, 217);
    public static readonly Color Ink900 = Color.FromArgb(23, 34, 54);
    public static readonly Color Ink600 = Color.FromArgb(86, 102, 126);
    public static readonly Color Ink500 = Color.FromArgb(99, 115, 141);
    public static readonly Color Canvas = Color.FromArgb(244, 246, 250);
    public static readonly Color Surface = Color.White;
    public static readonly Color Border = Color.FromArgb(220, 227, 237);
    public static readonly Color Green = Color.FromArgb(20, 118, 85);
    public static readonly Color GreenSoft = Color.FromArgb(234, 246, 240);
    public static readonly Color Amber = Color.FromArgb(218, 135, 22);
    public static readonly Color AmberSoft = Color.FromArgb(255, 246, 227);
    public static readonly Color Red = Color.FromArgb(205, 61, 74);
    public static readonly Color RedSoft = Color.FromArgb(255, 237, 240);

    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style, GraphicsUnit.Point);

    public static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        int diameter = Math.Max(1, Math.Min(Math.Min(bounds.Width, bounds.Height), radius * 2));
        GraphicsPath path = new();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    public static void ConfigureButton(Button button, bool primary = true)
    {
        button.AutoSize = false;
        button.Height = 44;
        button.Padding = new Padding(14, 0, 14, 1);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Border;
        button.BackColor = primary ? Blue500 : Surface;
        button.ForeColor = primary ? Color.White : Ink900;
        button.Font = Font(10, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.UseVisualStyleBackColor = false;
    }

#if NET
    internal static int Dp(Control control, int logical) => Math.Max(1, (int)Math.Round(logical * control.DeviceDpi / 96.0));
#else
    internal static int Dp(Control control, int logical) => Math.Max(1, logical); // Mono lacks DeviceDpi: 96 DPI
#endif

    /// <summary>
    /// The height that presents a wrapped label without clipping its descenders or padding.
    /// The supplied width includes the control padding.
    /// </summary>
    internal static int LabelHeight(Label label, int availableWidth)
    {
        int probe = Dp(label, 4096);
        int textWidth = Math.Max(1, availableWidth);
        Size preferred = label.GetPreferredSize(new Size(textWidth, probe));
        int textBoxWidth = Math.Max(1, textWidth - label.Padding.Horizontal);
        TextFormatFlags wrapFlags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        int wrappedHeight = TextRenderer.MeasureText(label.Text, label.Font, new Size(textBoxWidth, probe), wrapFlags).Height;
        int textBoxHeight = TextRenderer.MeasureText(
            label.Text,
            label.Font,
            new Size(textBoxWidth, probe),
            wrapFlags | TextFormatFlags.TextBoxControl).Height;
        int lineHeight = Math.Max(label.Font.Height, Math.Max(wrappedHeight, textBoxHeight));
        return Math.Min(
            probe,
            Math.Max(preferred.Height, lineHeight + label.Padding.Vertical) + Dp(label, 3));
    }

    /// <summary>Keeps a button wide and tall enough for its current caption at the current DPI.</summary>
    internal static void FitButtonCaption(Button button, int minimumLogicalWidth)
    {
        bool measuring = false;
        void Fit(object? sender, EventArgs? e)
        {
            if (button.IsDisposed || measuring) return;
            measuring = true;
            try
            {
                TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
                if (!button.UseMnemonic) flags |= TextFormatFlags.NoPrefix;
                Size fontMetrics = TextRenderer.MeasureText(button.Text, button.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                Size layoutMetrics = fontMetrics;
                if (button.IsHandleCreated)
                {
                    using Graphics graphics = button.CreateGraphics();
                    layoutMetrics = TextRenderer.MeasureText(graphics, button.Text, button.Font, Size.Empty, flags);
                }
                int widestDpiMeasure = Math.Max(fontMetrics.Width, layoutMetrics.Width);
                int measuredHeight = Math.Max(fontMetrics.Height, layoutMetrics.Height);
                int width = Math.Max(
                    Dp(button, minimumLogicalWidth),
                    widestDpiMeasure + button.Padding.Horizontal + Dp(button, 24));
                int height = Math.Max(Dp(button, 44), measuredHeight + button.Padding.Vertical + Dp(button, 12));
                height = Math.Max(button.MinimumSize.Height, height);
                Size floor = new(width, height);
                if (button.MinimumSize != floor) button.MinimumSize = floor;
                if (button.Width != width) button.Width = width;
                if (button.Height < height) button.Height = height;
            }
            finally { measuring = false; }
        }

        button.TextChanged += Fit;
        button.FontChanged += Fit;
        button.HandleCreated += Fit;
#if NET
        button.DpiChangedAfterParent += Fit;
#endif
        Fit(null, null);
    }
}

internal class RoundedPanel : Panel
{
    public RoundedPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Theme.Surface;
    }

    public int CornerRadius { get; set; } = 9;
    public Color BorderColor { get; set; } = Theme.Border;
    public int BorderThickness { get; set; } = 1;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Inset by one pixel so the border stays inside the rounded region.
        using GraphicsPath path = Theme.RoundedRectangle(
            new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)),
            Theme.Dp(this, CornerRadius));
        using SolidBrush fill = new(BackColor);
        using Pen border = new(BorderColor, BorderThickness);
        e.Graphics.FillPath(fill, path);
        if (BorderThickness > 0) e.Graphics.DrawPath(border, path);
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        if (Width <= 1 || Height <= 1) return;
        using GraphicsPath path = Theme.RoundedRectangle(new Rectangle(0, 0, Width, Height), Theme.Dp(this, CornerRadius));
        Region? old = Region;
        Region = new Region(path);
        old?.Dispose();
    }
}

/// <summary>
/// The app's brand mark: a cyan ring around a bold white "AT",
/// drawn natively so it stays crisp at any scale.
/// </summary>
internal sealed class BrandMark : Control
{
    public BrandMark()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Size = new Size(58, 58);
        BackColor = Color.Transparent;
        AccessibleName = "ArtifactTrust Pro GUI logo";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        int size = Math.Min(Width, Height) - 5;
        // Inset the ring by half its width so its stroke is never clipped by a child-window region.
        Rectangle ring = new((Width - size) / 2, (Height - size) / 2, size, size);

        using Pen glow = new(Color.FromArgb(95, Theme.Cyan400), 5f);
        using Pen thin = new(Theme.Cyan400, 2f);
        e.Graphics.DrawEllipse(glow, ring);
        e.Graphics.DrawEllipse(thin, ring);

        using SolidBrush textBrush = new(Color.White);
        using Font font = Theme.Font(size * 0.27f, FontStyle.Bold);
        const string letters = "AT";
        SizeF textSize = e.Graphics.MeasureString(letters, font);
        e.Graphics.DrawString(letters, font, textBrush,
            ring.Left + (ring.Width - textSize.Width) / 2f,
            ring.Top + (ring.Height - textSize.Height) / 2f - 1f);
    }
}

internal sealed class StepNavItem : Control
{
    private bool _active;
    private bool _complete;

    public StepNavItem()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Height = 61;
        Dock = DockStyle.Top;
        BackColor = Color.Transparent;
    }

    public int StepNumber { get; init; }
    public string StepTitle { get; init; } = string.Empty;

    public bool Active
    {
        get => _active;
        set
        {
            _active = value;
            Invalidate();
        }
    }

    public bool Complete
    {
        get => _complete;
        set
        {
            _complete = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        if (Active)
        {
            using SolidBrush highlight = new(Color.FromArgb(27, 53, 103));
            using GraphicsPath path = Theme.RoundedRectangle(new Rectangle(Dp(1), Dp(3), Math.Max(1, Width - Dp(2)), Math.Max(1, Height - Dp(6))), Dp(8));
            e.Graphics.FillPath(highlight, path);

            using Pen line = new(Color.FromArgb(139, 170, 244), Dp(3));
            e.Graphics.DrawLine(line, Dp(2), Dp(11), Dp(2), Height - Dp(11));
        }

        Rectangle badge = new(Dp(13), (Height - Dp(27)) / 2, Dp(27), Dp(27));
        using SolidBrush fill = new(Complete ? Theme.Green : Active ? Theme.Cyan500 : Theme.Navy700);
        e.Graphics.FillEllipse(fill, badge);
        using Font number = Theme.Font(9, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, Complete ? "✓" : StepNumber.ToString(), number, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        using Font title = Theme.Font(9.5f, Active ? FontStyle.Bold : FontStyle.Regular);
        Rectangle titleBounds = new(Dp(52), 0, Math.Max(1, Width - Dp(60)), Height);
        TextRenderer.DrawText(e.Graphics, StepTitle, title, titleBounds, Active ? Color.White : Color.FromArgb(181, 199, 227), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private int Dp(int value) => Theme.Dp(this, value);
}
