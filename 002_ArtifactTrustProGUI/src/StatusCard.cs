using System.Drawing;
using System.Windows.Forms;

namespace CynoVan.AzureSigningProgram;

internal sealed class StatusCard : RoundedPanel
{
    private readonly Label _name = new();
    private readonly Label _description = new();
    private readonly Label _detail = new();
    private readonly Label _badge = new();
    private const int LogicalCardHeight = 184;
    private const int MaximumMeasuredTextHeight = 4096;
    private bool _layoutReady;

    public PrerequisiteCheck Check { get; private set; }

    public StatusCard(PrerequisiteCheck check)
    {
        Check = check;
        _badge.AutoSize = false;
        _badge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _badge.Size = new Size(116, 32);
        _badge.TextAlign = ContentAlignment.MiddleCenter;
        _badge.Font = Theme.Font(8F, FontStyle.Bold);
        _badge.AccessibleName = check.Name + " status";
        _detail.AutoEllipsis = false;
        _detail.Font = Theme.Font(8.5F);
        _detail.ForeColor = Theme.Ink500;
        _detail.TextAlign = ContentAlignment.TopLeft;
        _detail.AccessibleName = check.Name + " diagnostic";
        _description.AutoEllipsis = false;
        _description.Font = Theme.Font(9F);
        _description.ForeColor = Theme.Ink600;
        _description.TextAlign = ContentAlignment.TopLeft;
        _description.AccessibleName = check.Name + " description";
        _name.AutoSize = false;
        _name.Font = Theme.Font(10F, FontStyle.Bold);
        _name.ForeColor = Theme.Ink900;
        _name.TextAlign = ContentAlignment.TopLeft;
        _name.AccessibleName = check.Name + " heading";
        Controls.Add(_name);
        Controls.Add(_description);
        Controls.Add(_detail);
        Controls.Add(_badge);
        _layoutReady = true;

        // Stable card height is part of the interface contract: every action below
        // it keeps the same coordinates while prerequisite state changes.
        Height = Theme.Dp(this, LogicalCardHeight);
        Dock = DockStyle.None;
        Margin = Padding.Empty;
        Padding = Padding.Empty;
        Apply(check);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
#if NET
        int Scale(int logical) => Math.Max(1, (int)Math.Round(logical * DeviceDpi / 96D));
#else
        int Scale(int logical) => Math.Max(1, logical); // Mono lacks DeviceDpi: 96 DPI
#endif
        base.OnLayout(levent);
        if (!_layoutReady) return;
        int left = Scale(20), badgeInset = Scale(16), topInset = Scale(14);
        int contentWidth = Math.Max(Scale(120), ClientSize.Width - left - badgeInset);
        int badgeWidth = Math.Min(Scale(132), Math.Max(Scale(108), contentWidth / 4));
        int badgeHeight = Scale(32);
        int nameHeight = Scale(26), descriptionHeight = Scale(34);
        int nameWidth = Math.Max(Scale(160), contentWidth - badgeWidth - Scale(16));
        int descriptionTop = topInset + Math.Max(nameHeight, badgeHeight) + Scale(8);
        int detailTop = descriptionTop + descriptionHeight + Scale(6);
        int detailHeight = Math.Max(Scale(28), ClientSize.Height - detailTop - Scale(12));
        _badge.SetBounds(ClientSize.Width - badgeInset - badgeWidth, topInset, badgeWidth, badgeHeight);
        _name.SetBounds(left, topInset + Scale(2), nameWidth, nameHeight);
        _description.SetBounds(left, descriptionTop, contentWidth, descriptionHeight);
        if (_detail.Visible)
            _detail.SetBounds(left, detailTop, contentWidth, detailHeight);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_layoutReady) UpdateDpiGeometry();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        if (_layoutReady) UpdateDpiGeometry();
    }

    private void UpdateDpiGeometry()
    {
        int preferredHeight = Theme.Dp(this, LogicalCardHeight);
        if (Height != preferredHeight)
            Height = preferredHeight;
        PerformLayout();
    }

    internal bool HasReadableLayout(out string reason)
    {
        if (!_layoutReady)
        {
            reason = Check.Name + ": the status card was inspected before initialization completed.";
            return false;
        }

        PerformLayout();
        int badgeNeeds = TextRenderer.MeasureText(
            _badge.Text,
            _badge.Font,
            Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        if (badgeNeeds > _badge.ClientSize.Width)
        {
            reason = $"{Check.Name}: status badge needs {badgeNeeds}px but has {_badge.ClientSize.Width}px.";
            return false;
        }
        int nameNeeds = TextRenderer.MeasureText(
            _name.Text,
            _name.Font,
            Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        if (nameNeeds > _name.ClientSize.Width)
        {
            reason = $"{Check.Name}: heading needs {nameNeeds}px but has {_name.ClientSize.Width}px.";
            return false;
        }
        foreach (var label in new[] { _name, _description, _detail })
        {
            if (!label.Visible || string.IsNullOrWhiteSpace(label.Text)) continue;
            int needed = MeasureTextHeight(
                label.Text,
                label.Font,
                Math.Max(1, label.Width),
                ReferenceEquals(label, _name));
            if (needed > label.Height + 1)
            {
                reason = $"{Check.Name}: {label.AccessibleName ?? "text"} needs {needed}px but has {label.Height}px.";
                return false;
            }
        }
        reason = string.Empty;
        return true;
    }

    private static int MeasureTextHeight(string text, Font font, int width, bool singleLine)
    {
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl |
            (singleLine ? TextFormatFlags.SingleLine : TextFormatFlags.WordBreak);
        int availableHeight = singleLine ? Math.Max(font.Height * 2, 64) : MaximumMeasuredTextHeight;
        return Math.Min(availableHeight, TextRenderer.MeasureText(
            text,
            font,
            new Size(Math.Max(1, width), availableHeight),
            flags).Height);
    }

    public void Apply(PrerequisiteCheck check)
    {
        Check = check;
        _name.Text = check.Name;
        _description.Text = check.Description;
        _detail.Text = check.Detail;
        _detail.Visible = !string.IsNullOrWhiteSpace(check.Detail);
        (string text, Color background, Color foreground) = check.State switch
        {
            CheckState.Checking => ("CHECKING", Theme.AmberSoft, Theme.Amber),
            CheckState.Ready => ("READY", Theme.GreenSoft, Theme.Green),
            CheckState.Missing => ("SETUP NEEDED", Theme.AmberSoft, Theme.Amber),
            CheckState.Installing => ("INSTALLING", Theme.AmberSoft, Theme.Amber),
            CheckState.RestartRequired => ("RESTART", Theme.AmberSoft, Theme.Amber),
            CheckState.Failed => ("ATTENTION", Theme.RedSoft, Theme.Red),
            _ => ("WAITING", Theme.Canvas, Theme.Ink500)
        };
        _badge.Text = text;
        _badge.BackColor = background;
        _badge.ForeColor = foreground;
        PerformLayout();
        Invalidate();
    }
}
