using System.Drawing;
using System.Windows.Forms;

namespace CynoVan.AzureSigningProgram;

internal sealed class PageIntroPanel : Panel
{
    private readonly Label _eyebrow = new();
    private readonly Label _title = new();
    private bool _ready;
    private bool _arranging;

    internal Label BodyLabel { get; } = new();

    internal PageIntroPanel(string eyebrow, string title, string body)
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        Dock = DockStyle.Top;
        BackColor = Color.Transparent;
        Margin = Padding.Empty;

        _eyebrow.Text = eyebrow.ToUpperInvariant();
        _eyebrow.Font = Theme.Font(8F, FontStyle.Bold);
        _eyebrow.ForeColor = Theme.Blue500;
        _title.Text = title;
        _title.Font = Theme.Font(17F, FontStyle.Bold);
        _title.ForeColor = Theme.Ink900;
        BodyLabel.Text = body;
        BodyLabel.Font = Theme.Font(9.5F);
        BodyLabel.ForeColor = Theme.Ink600;

        foreach (Label label in new[] { _eyebrow, _title, BodyLabel })
        {
            label.AutoSize = false;
            label.UseMnemonic = false;
            label.AutoEllipsis = false;
            label.Margin = Padding.Empty;
            // Text replacement is not a layout event. Toggling visibility or
            // assigning new status text must remeasure this panel immediately,
            // independent of whether the current window size triggers a resize.
            label.TextChanged += (_, _) => PerformLayout();
            Controls.Add(label);
        }
        _ready = true;
        // Keep the neutral three-line minimum for Windows Forms' first docking
        // pass only. Reserving that height after the initial arrangement creates
        // compounding dead space as the page geometry is calculated repeatedly.
        Height = 106;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (!_ready || _arranging || ClientSize.Width < Theme.Dp(this, 120)) return;

        // This guard prevents only this panel's reentrant arrangement while its
        // labels are measured and placed.
        _arranging = true;
        try
        {
            int width = ClientSize.Width;
            int y = 0;

            foreach (var label in new[] { _eyebrow, _title, BodyLabel })
            {
                int labelHeight = Theme.LabelHeight(label, width);
                label.SetBounds(0, y, width, labelHeight);
                y += labelHeight + Theme.Dp(this, ReferenceEquals(label, _eyebrow) ? 3 : 5);
            }

            int requiredHeight = y + Theme.Dp(this, 16);
            if (Height != requiredHeight)
                Height = requiredHeight;
        }
        finally
        {
            _arranging = false;
        }
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        if (_ready) PerformLayout();
    }
}
