using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CynoVan.AzureSigningProgram;

internal sealed class PrivacyAgreementForm : Form
{
    private const string AgreementWebsiteText = "https://publisher.example";
    private readonly bool _reviewOnly;
    private readonly RichTextBox _agreementBox = new();
    private readonly CheckBox _agreementCheckBox = new();
    private readonly Button _acceptButton = new() { Text = "Accept and continue" };
    private readonly Button _declineButton = new() { Text = "Decline and exit" };
    private readonly Button _closeButton = new() { Text = "Close" };
    private readonly Label _statusLabel = new();
    private readonly Label _headerTitleLabel = new();
    private readonly LinkLabel _publisherWebsiteLink = new();
    private readonly Label _noticeTitleLabel = new();
    private readonly Label _noticeBodyLabel = new();
    private readonly Label _headerSubtitleLabel = new();
    private readonly Label _reviewDetailsLabel = new();
    private TableLayoutPanel? _rightLayout;
    private TableLayoutPanel? _headerLayout;
    private TableLayoutPanel? _contentLayout;
    private TableLayoutPanel? _noticeTextLayout;
    private TableLayoutPanel? _footerLayout;
    private Panel? _headerPanel;
    private RoundedPanel? _noticePanel;
    private RoundedPanel? _agreementCard;
    private bool _layoutReady;
    private bool _measuringLayout;
    private readonly Image? _corporateImage = LoadEmbeddedImage("signing-seal.png");
    private bool _reachedAgreementEnd;
    private bool _accepted;

    internal PrivacyAgreementForm(bool reviewOnly)
    {
        _reviewOnly = reviewOnly;
        Text = reviewOnly ? "CynoVan ArtifactTrust Pro GUI - Privacy and installed components" : "CynoVan ArtifactTrust Pro GUI - Privacy and installation agreement";
        Icon = TryLoadIcon();
        StartPosition = reviewOnly ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
        MinimumSize = new Size(1040, 740);
        ClientSize = new Size(1140, 780);
        BackColor = Theme.Canvas;
        Font = Theme.Font(9F);
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = !reviewOnly;

        BuildInterface();
        ApplyAgreementFormatting();
        WireEvents();

        _layoutReady = true;
        _statusLabel.TextChanged += (_, _) => MeasurePrivacyLayout();
        Shown += (_, _) => MeasurePrivacyLayout();

        if (_reviewOnly)
        {
            AcceptButton = _closeButton;
            CancelButton = _closeButton;
        }
        else
        {
            AcceptButton = _acceptButton;
            CancelButton = _declineButton;
        }

        _agreementBox.Select(0, 0);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _corporateImage?.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_reviewOnly && !_accepted)
            DialogResult = DialogResult.Cancel;
        base.OnFormClosing(e);
    }

    private void BuildInterface()
    {
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Canvas };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 248F));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Controls.Add(shell);
        shell.Controls.Add(BuildBrandPanel(), 0, 0);

        var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Canvas };
        _rightLayout = right;
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // Review mode has a single footer row; install mode needs status, checkbox and buttons.
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, _reviewOnly ? 78F : 132F));
        right.Controls.Add(BuildHeader(), 0, 0);
        right.Controls.Add(BuildAgreementContent(), 0, 1);
        right.Controls.Add(BuildFooter(), 0, 2);
        shell.Controls.Add(right, 1, 0);
    }

    private Control BuildBrandPanel()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, BackColor = Theme.Navy900, Padding = new Padding(22, 24, 22, 22), Margin = Padding.Empty };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 112F));
        for (var i = 1; i <= 4; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        panel.Controls.Add(new PictureBox
        {
            Dock = DockStyle.Fill,
            Image = _corporateImage,
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(34, 0, 34, 12),
            BackColor = Theme.Navy900,
            AccessibleName = "ArtifactTrust Pro GUI seal",
            TabStop = false
        }, 0, 0);
        panel.Controls.Add(BrandLabel("ArtifactTrust\nPro GUI", 14F, Color.White, true, 12), 0, 1);
        panel.Controls.Add(BrandLabel("SIGN WITH CONFIDENCE", 8F, Color.FromArgb(184, 202, 222), true, 28), 0, 2);
        panel.Controls.Add(BrandLabel("PRIVACY AND SETUP", 10.2F, Theme.Cyan400, true, 8), 0, 3);
        panel.Controls.Add(BrandLabel("Review before first use", 9.0F, Color.FromArgb(184, 202, 222), false, 24), 0, 4);
        panel.Controls.Add(BrandLabel("1   Microsoft components\r\n\r\n2   Microsoft account security\r\n\r\n3   Files, backups, and reports\r\n\r\n4   Accept or exit", 9.0F, Color.FromArgb(202, 219, 234), false, 16), 0, 5);

        var commitment = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 3, BackColor = Theme.Navy800, Padding = new Padding(14), Margin = Padding.Empty };
        commitment.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var i = 0; i < 3; i++) commitment.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        commitment.Controls.Add(BrandLabel(_reviewOnly ? "POLICY REVIEW" : "NOTHING STARTS YET", 8.3F, Theme.Cyan400, true, 8), 0, 0);
        commitment.Controls.Add(BrandLabel(_reviewOnly ? "Review the same agreement enforced before first use and after material changes." : "No setup, sign-in, file access, or signing occurs until you accept.", 8.5F, Color.FromArgb(190, 211, 229), false, 12), 0, 1);
        commitment.Controls.Add(BrandLabel("Agreement 2026.10.10.1\r\nApplication 3.1 x64", 7.8F, Color.FromArgb(152, 176, 198), false, 0), 0, 2);
        panel.Controls.Add(commitment, 0, 6);
        return panel;
    }

    private static Label BrandLabel(string text, float size, Color color, bool bold, int gap)
    {
        return new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color, TextAlign = ContentAlignment.TopLeft, UseMnemonic = false, Margin = new Padding(0, 0, 0, gap) };
    }

    private Control BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Margin = Padding.Empty, Padding = new Padding(28, 12, 28, 10) };
        _headerPanel = header;
        header.Paint += (_, e) => { using var borderPen = new Pen(Theme.Border); e.Graphics.DrawLine(borderPen, 0, header.Height - 1, header.Width, header.Height - 1); };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Surface };
        _headerLayout = layout;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        _headerTitleLabel.Text = "Privacy and installation agreement";
        _headerTitleLabel.Dock = DockStyle.Fill;
        _headerTitleLabel.ForeColor = Theme.Ink900;
        _headerTitleLabel.Font = Theme.Font(17.2F, FontStyle.Bold);
        _headerTitleLabel.TextAlign = ContentAlignment.MiddleLeft;
        _headerTitleLabel.UseCompatibleTextRendering = true;
        _headerTitleLabel.UseMnemonic = false;
        _headerTitleLabel.Margin = Padding.Empty;
        layout.Controls.Add(_headerTitleLabel, 0, 0);
        _publisherWebsiteLink.Text = "CynoVan Software Development  •  https://publisher.example";
        var websiteLinkStart = _publisherWebsiteLink.Text.IndexOf(AgreementWebsiteText, StringComparison.Ordinal);
        if (websiteLinkStart >= 0) _publisherWebsiteLink.Links.Add(websiteLinkStart, AgreementWebsiteText.Length, AgreementWebsiteText);
        _publisherWebsiteLink.Dock = DockStyle.Fill;
        _publisherWebsiteLink.ForeColor = Theme.Ink600;
        _publisherWebsiteLink.LinkColor = Theme.Blue500; _publisherWebsiteLink.ActiveLinkColor = Theme.Navy700;
        _publisherWebsiteLink.VisitedLinkColor = Theme.Blue500; _publisherWebsiteLink.LinkBehavior = LinkBehavior.HoverUnderline;
        _publisherWebsiteLink.Font = Theme.Font(9F);
        _publisherWebsiteLink.TextAlign = ContentAlignment.MiddleLeft; _publisherWebsiteLink.UseMnemonic = false;
        _publisherWebsiteLink.Margin = Padding.Empty;
        layout.Controls.Add(_publisherWebsiteLink, 0, 1);
        _headerSubtitleLabel.Text = _reviewOnly ? "Review the complete disclosures and installed-component information." : "Review before setup, Microsoft sign-in, or file access begins.";
        _headerSubtitleLabel.Dock = DockStyle.Fill;
        _headerSubtitleLabel.ForeColor = Theme.Ink500;
        _headerSubtitleLabel.Font = Theme.Font(8.7F);
        _headerSubtitleLabel.TextAlign = ContentAlignment.MiddleLeft;
        _headerSubtitleLabel.UseMnemonic = false;
        _headerSubtitleLabel.Margin = Padding.Empty;
        layout.Controls.Add(_headerSubtitleLabel, 0, 2);
        header.Controls.Add(layout);
        return header;
    }

    private Control BuildAgreementContent()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Theme.Canvas, Padding = new Padding(28, 14, 28, 14), Margin = Padding.Empty };
        _contentLayout = layout;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var notice = new RoundedPanel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(239, 247, 255), BorderColor = Color.FromArgb(184, 215, 244), Padding = new Padding(0), Margin = new Padding(0, 0, 0, 12) };
        _noticePanel = notice;
        var noticeShell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = new Padding(0) };
        noticeShell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
        noticeShell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        noticeShell.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Theme.Blue500, Margin = Padding.Empty }, 0, 0);
        var noticeLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = new Padding(18, 10, 18, 8) };
        _noticeTextLayout = noticeLayout;
        noticeLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        noticeLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        _noticeTitleLabel.Text = "First connection may require two Microsoft sign-ins";
        _noticeTitleLabel.Dock = DockStyle.Fill;
        _noticeTitleLabel.ForeColor = Theme.Blue500;
        _noticeTitleLabel.Font = Theme.Font(9.2F, FontStyle.Bold);
        _noticeTitleLabel.TextAlign = ContentAlignment.MiddleLeft;
        _noticeTitleLabel.UseMnemonic = false;
        _noticeTitleLabel.Margin = Padding.Empty;
        noticeLayout.Controls.Add(_noticeTitleLabel, 0, 0);
        _noticeBodyLabel.Text = "The first confirms the Microsoft account and discovers its Azure directory. A second may open to complete tenant-specific MFA. Complete every prompt; each Login successfully tab can be closed immediately.";
        _noticeBodyLabel.Dock = DockStyle.Fill;
        _noticeBodyLabel.ForeColor = Theme.Ink600;
        _noticeBodyLabel.Font = Theme.Font(8.6F);
        _noticeBodyLabel.TextAlign = ContentAlignment.TopLeft;
        _noticeBodyLabel.UseCompatibleTextRendering = true;
        _noticeBodyLabel.UseMnemonic = false;
        _noticeBodyLabel.Margin = Padding.Empty;
        noticeLayout.Controls.Add(_noticeBodyLabel, 0, 1);
        noticeShell.Controls.Add(noticeLayout, 1, 0);
        notice.Controls.Add(noticeShell);
        layout.Controls.Add(notice, 0, 0);

        var card = new RoundedPanel { Dock = DockStyle.Fill, BackColor = Theme.Surface, BorderColor = Theme.Border, Padding = new Padding(18), Margin = Padding.Empty };
        _agreementCard = card;
        _agreementBox.Dock = DockStyle.Fill;
        _agreementBox.ReadOnly = true;
        _agreementBox.DetectUrls = false;
        _agreementBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
        _agreementBox.BorderStyle = BorderStyle.None;
        _agreementBox.BackColor = Theme.Surface;
        _agreementBox.ForeColor = Theme.Ink900;
        _agreementBox.Font = Theme.Font(9.25F);
        _agreementBox.WordWrap = true;
        _agreementBox.HideSelection = false;
        _agreementBox.ShortcutsEnabled = true;
        _agreementBox.AutoWordSelection = false;
        _agreementBox.AccessibleName = "Privacy and installation agreement";
        card.Controls.Add(_agreementBox);
        layout.Controls.Add(card, 0, 1);
        return layout;
    }

    private Control BuildFooter()
    {
        if (_reviewOnly)
        {
            var reviewFooter = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Surface, ColumnCount = 2, RowCount = 1, Padding = new Padding(28, 14, 28, 14), Margin = Padding.Empty };
            _footerLayout = reviewFooter;
            reviewFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            reviewFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
            reviewFooter.Paint += (_, e) => { using var border = new Pen(Theme.Border); e.Graphics.DrawLine(border, 0, 0, reviewFooter.Width, 0); };
            _reviewDetailsLabel.Text = "Effective October 10, 2026  •  Agreement 2026.10.10.1";
            _reviewDetailsLabel.Dock = DockStyle.Fill;
            _reviewDetailsLabel.TextAlign = ContentAlignment.MiddleLeft;
            _reviewDetailsLabel.ForeColor = Theme.Ink500;
            _reviewDetailsLabel.Font = Theme.Font(8.7F);
            _reviewDetailsLabel.UseMnemonic = false;
            _reviewDetailsLabel.Margin = Padding.Empty;
            reviewFooter.Controls.Add(_reviewDetailsLabel, 0, 0);
            Theme.ConfigureButton(_closeButton, primary: true);
            _closeButton.Dock = DockStyle.Fill;
            _closeButton.Margin = new Padding(8, 0, 0, 0);
            _closeButton.UseMnemonic = false;
            _closeButton.AccessibleName = "Close privacy agreement";
            reviewFooter.Controls.Add(_closeButton, 1, 0);
            return reviewFooter;
        }

        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Surface, ColumnCount = 3, RowCount = 3, Padding = new Padding(28, 8, 28, 12), Margin = Padding.Empty };
        _footerLayout = footer;
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 184F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        footer.Paint += (_, e) => { using var border = new Pen(Theme.Border); e.Graphics.DrawLine(border, 0, 0, footer.Width, 0); };
        _statusLabel.Text = "Scroll to the end of the agreement to continue.";
        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.ForeColor = Theme.Amber;
        _statusLabel.Font = Theme.Font(8.3F, FontStyle.Bold);
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.UseMnemonic = false;
        _statusLabel.Margin = Padding.Empty;
        footer.SetColumnSpan(_statusLabel, 3);
        footer.Controls.Add(_statusLabel, 0, 0);
        _agreementCheckBox.Text = "I have read the complete agreement and agree to continue.";
        _agreementCheckBox.Dock = DockStyle.Fill;
        _agreementCheckBox.Enabled = false;
        _agreementCheckBox.ForeColor = Theme.Ink900;
        _agreementCheckBox.Font = Theme.Font(8.8F, FontStyle.Bold);
        _agreementCheckBox.Padding = new Padding(0, 0, 12, 0);
        _agreementCheckBox.TextAlign = ContentAlignment.MiddleLeft;
        _agreementCheckBox.CheckAlign = ContentAlignment.MiddleLeft;
        _agreementCheckBox.UseMnemonic = false;
        _agreementCheckBox.AccessibleName = "I have read and agree";
        _agreementCheckBox.Margin = Padding.Empty;
        footer.SetColumnSpan(_agreementCheckBox, 3);
        footer.Controls.Add(_agreementCheckBox, 0, 1);

        Theme.ConfigureButton(_declineButton, primary: false);
        _declineButton.Dock = DockStyle.Fill;
        _declineButton.Margin = new Padding(8, 0, 8, 0);
        _declineButton.UseMnemonic = false;
        _declineButton.AccessibleName = "Decline and exit";
        footer.Controls.Add(_declineButton, 1, 2);

        Theme.ConfigureButton(_acceptButton, primary: true);
        _acceptButton.Dock = DockStyle.Fill;
        _acceptButton.Margin = new Padding(8, 0, 0, 0);
        _acceptButton.Enabled = false;
        _acceptButton.UseMnemonic = false;
        _acceptButton.AccessibleName = "Accept and continue";
        footer.Controls.Add(_acceptButton, 2, 2);
        return footer;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        MeasurePrivacyLayout();
    }

#if NET
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        MeasurePrivacyLayout();
    }
#endif

    private void MeasurePrivacyLayout()
    {
        if (!_layoutReady || _measuringLayout || IsDisposed || Disposing || !IsHandleCreated || _rightLayout is null || _rightLayout.IsDisposed)
            return;
        var viewportSize = _rightLayout.ClientSize;
        if (viewportSize.Width <= 1) return;
        _measuringLayout = true;
        _rightLayout.SuspendLayout();
        _headerLayout!.SuspendLayout(); _contentLayout!.SuspendLayout(); _noticeTextLayout!.SuspendLayout(); _footerLayout!.SuspendLayout();
        try
        {
            viewportSize = _rightLayout.ClientSize;
            var viewport = viewportSize.Width;
            var headerTextWidth = Math.Max(1, viewport - _headerPanel!.Margin.Horizontal - _headerPanel.Padding.Horizontal - _headerLayout!.Padding.Horizontal);
            var headHeight = Theme.LabelHeight(_headerTitleLabel, headerTextWidth);
            var websiteHeight = Theme.LabelHeight(_publisherWebsiteLink, headerTextWidth);
            var subtitleHeight = Theme.LabelHeight(_headerSubtitleLabel, headerTextWidth);
            SetMeasuredRow(_headerLayout!, 0, headHeight); SetMeasuredRow(_headerLayout!, 1, websiteHeight); SetMeasuredRow(_headerLayout!, 2, subtitleHeight);
            var headerHeight = headHeight + websiteHeight + subtitleHeight + _headerPanel!.Padding.Vertical + _headerPanel.Margin.Vertical + _headerLayout.Padding.Vertical;
            SetMeasuredRow(_rightLayout, 0, headerHeight);

            var shell = (TableLayoutPanel)_noticeTextLayout!.Parent!;
            var accentColumnWidth = (int)Math.Ceiling(shell.ColumnStyles[0].Width); // fixed accent-column width
            var noticeInnerWidth = Math.Max(1, viewport - _contentLayout!.Padding.Horizontal - _noticePanel!.Margin.Horizontal - _noticePanel.Padding.Horizontal - shell.Padding.Horizontal - accentColumnWidth - _noticeTextLayout.Padding.Horizontal);
            var noticeTitleHeight = Theme.LabelHeight(_noticeTitleLabel, noticeInnerWidth);
            var noticeBodyHeight = Theme.LabelHeight(_noticeBodyLabel, noticeInnerWidth);
            SetMeasuredRow(_noticeTextLayout, 0, noticeTitleHeight);
            SetMeasuredRow(_noticeTextLayout, 1, noticeBodyHeight);
            var noticeHeight = noticeTitleHeight + noticeBodyHeight + _noticeTextLayout.Padding.Vertical + shell.Padding.Vertical + _noticePanel.Padding.Vertical + _noticePanel.Margin.Vertical;
            SetMeasuredRow(_contentLayout, 0, noticeHeight);

            var footerWidth = Math.Max(1, viewport - _footerLayout!.Padding.Horizontal);
            int footerHeight;
            if (_reviewOnly)
            {
                var closeColumnWidth = MeasureButtonWidth(_closeButton, 160) + _closeButton.Margin.Horizontal;
                _footerLayout.ColumnStyles[1].Width = closeColumnWidth;
                footerHeight = Math.Max(
                    Theme.LabelHeight(_reviewDetailsLabel, Math.Max(1, footerWidth - closeColumnWidth)),
                    MeasureButtonHeight(_closeButton)) + _footerLayout.Padding.Vertical;
            }
            else
            {
                _footerLayout.ColumnStyles[1].Width = MeasureButtonWidth(_declineButton, 168) + _declineButton.Margin.Horizontal;
                _footerLayout.ColumnStyles[2].Width = MeasureButtonWidth(_acceptButton, 212) + _acceptButton.Margin.Horizontal;
                var statusHeight = Theme.LabelHeight(_statusLabel, footerWidth);
                var checkboxWidth = Math.Max(1, footerWidth - Theme.Dp(this, 32) - _agreementCheckBox.Padding.Horizontal);
                var checkboxText = TextRenderer.MeasureText(_agreementCheckBox.Text, _agreementCheckBox.Font, new Size(checkboxWidth, Theme.Dp(this, 4096)), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                var checkboxHeight = Math.Max(_agreementCheckBox.Font.Height, checkboxText.Height) + _agreementCheckBox.Padding.Vertical + Theme.Dp(this, 8);
                var buttonHeight = Math.Max(MeasureButtonHeight(_declineButton), MeasureButtonHeight(_acceptButton));
                SetMeasuredRow(_footerLayout, 0, statusHeight);
                SetMeasuredRow(_footerLayout, 1, checkboxHeight);
                SetMeasuredRow(_footerLayout, 2, buttonHeight);
                footerHeight = statusHeight + checkboxHeight + buttonHeight + _footerLayout.Padding.Vertical;
            }
            SetMeasuredRow(_rightLayout, 2, footerHeight);

            // Reserve at least 260 px for the agreement reader at any Windows scale.
            var requiredMinimumHeight = headerHeight + footerHeight + noticeHeight + _contentLayout.Padding.Vertical + _agreementCard!.Padding.Vertical + _agreementCard.Margin.Vertical + 260 + Theme.Dp(this, 4);
            var chromeHeight = Size.Height - ClientSize.Height;
            var requiredFormHeight = Math.Max(740, requiredMinimumHeight + chromeHeight);
            if (MinimumSize.Height != requiredFormHeight)
                MinimumSize = new Size(MinimumSize.Width, requiredFormHeight);
        }
        finally
        {
            _headerLayout!.ResumeLayout(true);
            _noticeTextLayout!.ResumeLayout(true);
            _contentLayout!.ResumeLayout(true);
            _footerLayout!.ResumeLayout(true);
            _rightLayout.ResumeLayout(true);
            _measuringLayout = false;
        }
    }

    private static void SetMeasuredRow(TableLayoutPanel panel, int row, int height)
    {
        var style = panel.RowStyles[row];
        if (style.SizeType != SizeType.Absolute) style.SizeType = SizeType.Absolute;
        if (Math.Abs(style.Height - height) > 0.5F) style.Height = height;
    }

    private int MeasureButtonWidth(Button button, int minimumWidth)
    {
        var textSize = TextRenderer.MeasureText(button.Text, button.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        return Math.Max(minimumWidth, textSize.Width + button.Padding.Horizontal + Theme.Dp(this, 24));
    }

    private int MeasureButtonHeight(Button button)
    {
        var textSize = TextRenderer.MeasureText(button.Text, button.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        return Math.Max(44, textSize.Height + button.Padding.Vertical + Theme.Dp(this, 12));
    }

    private void ApplyAgreementFormatting()
    {
        _agreementBox.Text = PrivacyAgreement.AgreementBodyText.Replace("\r\n", "\n", StringComparison.Ordinal);
        _agreementBox.SelectAll();
        _agreementBox.SelectionFont = Theme.Font(9.25F);
        _agreementBox.SelectionColor = Theme.Ink900;
        _agreementBox.SelectionIndent = 0;
        _agreementBox.SelectionHangingIndent = 0;
        _agreementBox.SelectionRightIndent = 8;

        var lines = _agreementBox.Text.Split('\n');
        var position = 0;
        foreach (var line in lines)
        {
            var length = line.Length;
            if (length > 0)
            {
                _agreementBox.Select(position, length);
                _agreementBox.SelectionIndent = 0;
                _agreementBox.SelectionHangingIndent = 0;
                _agreementBox.SelectionRightIndent = 10;
                _agreementBox.SelectionBackColor = Theme.Surface;
                if (line.Equals("END OF AGREEMENT", StringComparison.Ordinal))
                {
                    _agreementBox.SelectionFont = Theme.Font(10.2F, FontStyle.Bold);
                    _agreementBox.SelectionColor = Theme.Blue500;
                }
                else if (IsSectionHeading(line))
                {
                    _agreementBox.SelectionFont = Theme.Font(10.4F, FontStyle.Bold);
                    _agreementBox.SelectionColor = Theme.Navy700;
                }
                else if (line.StartsWith("• ", StringComparison.Ordinal))
                {
                    _agreementBox.SelectionFont = Theme.Font(9.25F);
                    _agreementBox.SelectionColor = Theme.Ink900;
                    _agreementBox.SelectionIndent = 22;
                    _agreementBox.SelectionHangingIndent = 12;
                    _agreementBox.SelectionRightIndent = 14;
                }
                else
                {
                    _agreementBox.SelectionFont = Theme.Font(9.25F);
                    _agreementBox.SelectionColor = Theme.Ink900;
                }
            }

            position += length + 1;
        }

        _agreementBox.Select(0, 0);
        _agreementBox.SelectionColor = Theme.Ink900;
        _agreementBox.ScrollToCaret();
    }

    private static bool IsSectionHeading(string line)
    {
        var separator = line.IndexOf(". ", StringComparison.Ordinal);
        if (separator <= 0 || separator > 2)
            return false;
        for (var index = 0; index < separator; index++)
        {
            if (!char.IsDigit(line[index]))
                return false;
        }
        return true;
    }

    private void WireEvents()
    {
        Shown += (_, _) =>
        {
            _agreementBox.Select(0, 0);
            _agreementBox.ScrollToCaret();
            _agreementBox.Focus();
            EvaluateAgreementScroll();
        };
        _agreementBox.VScroll += (_, _) => EvaluateAgreementScroll();
        _agreementBox.MouseWheel += (_, _) => BeginInvoke(new Action(EvaluateAgreementScroll));
        _agreementBox.KeyUp += (_, _) => EvaluateAgreementScroll();
        _agreementBox.SelectionChanged += (_, _) => EvaluateAgreementScroll();
        _agreementBox.Resize += (_, _) => EvaluateAgreementScroll();
        _publisherWebsiteLink.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(AgreementWebsiteText) { UseShellExecute = true }); }
            catch { }
        };
        _closeButton.Click += (_, _) => Close();

        if (!_reviewOnly)
        {
            _agreementCheckBox.CheckedChanged += OnAgreementCheckedChanged;
            _declineButton.Click += (_, _) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            _acceptButton.Click += (_, _) =>
            {
                if (!_reachedAgreementEnd || !_agreementCheckBox.Checked)
                    return;
                if (!PrivacyAgreement.TryRecordAcceptance(out var errorMessage))
                {
                    MessageBox.Show("The agreement could not be recorded safely, so setup has not started.\n\n" + errorMessage,
                        "Privacy agreement could not be saved", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                _accepted = true;
                DialogResult = DialogResult.OK;
                Close();
            };
        }

        KeyDown += OnPrivacyDialogKeyDown;
    }

    private void EvaluateAgreementScroll()
    {
        if (_reviewOnly || _reachedAgreementEnd)
            return;
        if (IsAgreementEndVisible())
        {
            _reachedAgreementEnd = true;
            _agreementCheckBox.Enabled = true;
            _statusLabel.Text = "Review complete. Check the acknowledgement box to continue.";
            _statusLabel.ForeColor = Theme.Green;
        }
    }

    private bool IsAgreementEndVisible()
    {
        if (_agreementBox.TextLength == 0)
            return true;
        if (_agreementBox.ClientSize.Width <= 1 || _agreementBox.ClientSize.Height <= 1)
            return false;
        var endIndex = Math.Max(0, _agreementBox.TextLength - 1);
        var point = _agreementBox.GetPositionFromCharIndex(endIndex);
        if (point.Y >= -_agreementBox.Font.Height && point.Y <= _agreementBox.ClientSize.Height + _agreementBox.Font.Height)
            return true;
        // Fallback: if the line at the visible bottom edge is at or past the
        // final character's line, the end has been reached.
        var bottomPoint = new Point(Math.Max(1, _agreementBox.ClientSize.Width - 12), Math.Max(1, _agreementBox.ClientSize.Height - 12));
        var bottomIndex = _agreementBox.GetCharIndexFromPosition(bottomPoint);
        return _agreementBox.GetLineFromCharIndex(bottomIndex) >= _agreementBox.GetLineFromCharIndex(endIndex);
    }

    internal void ValidateCriticalLayout()
    {
        MeasurePrivacyLayout();
        PerformLayout();
        if (_headerTitleLabel.UseMnemonic || !string.Equals(_headerTitleLabel.Text, "Privacy and installation agreement", StringComparison.Ordinal))
            throw new InvalidOperationException("The privacy heading does not match the simplified release presentation.");
        if (_noticeTitleLabel.UseMnemonic || _noticeBodyLabel.UseMnemonic)
            throw new InvalidOperationException("The first-connection notice treats visible text as keyboard mnemonics.");
        ValidateContained(_headerTitleLabel, "privacy heading");
        ValidateContained(_publisherWebsiteLink, "publisher and website");
        ValidateContained(_noticeTitleLabel, "first-connection heading");
        ValidateContained(_noticeBodyLabel, "first-connection explanation");
        ValidateContained(_agreementBox, "agreement reader");
        ValidateLabelText(_headerTitleLabel, "privacy heading");
        ValidateLabelText(_noticeTitleLabel, "first-connection heading");
        ValidateLabelText(_noticeBodyLabel, "first-connection explanation");
        if (_agreementBox.ClientSize.Width < 500 || _agreementBox.ClientSize.Height < 260)
            throw new InvalidOperationException($"The privacy agreement reader is too small. Size={_agreementBox.ClientSize}.");
        if (!_agreementBox.Text.Contains("1. Program purpose", StringComparison.Ordinal) || !_agreementBox.Text.Contains("END OF AGREEMENT", StringComparison.Ordinal))
            throw new InvalidOperationException("The privacy agreement body was not loaded completely.");
        if (_reviewOnly)
        {
            ValidateContained(_closeButton, "Close button");
            ValidateButtonText(_closeButton, "Close");
            return;
        }
        if (_agreementCheckBox.UseMnemonic || _acceptButton.UseMnemonic || _declineButton.UseMnemonic)
            throw new InvalidOperationException("The privacy footer treats visible text as keyboard mnemonics.");
        ValidateContained(_statusLabel, "agreement status");
        ValidateContained(_agreementCheckBox, "agreement acknowledgement");
        ValidateContained(_declineButton, "Decline and exit button");
        ValidateContained(_acceptButton, "Accept and continue button");
        ValidateLabelText(_statusLabel, "agreement status");
        ValidateButtonText(_declineButton, "Decline and exit");
        ValidateButtonText(_acceptButton, "Accept and continue");
        var requiredHeight = TextRenderer.MeasureText(_agreementCheckBox.Text, _agreementCheckBox.Font, new Size(Math.Max(1, _agreementCheckBox.Width - 32), 4096), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height;
        if (requiredHeight > _agreementCheckBox.Height + 3)
            throw new InvalidOperationException($"The privacy acknowledgement needs {requiredHeight}px but has {_agreementCheckBox.Height}px.");
    }

    private static void ValidateContained(Control control, string name)
    {
        var parent = control.Parent;
        if (parent is null)
            throw new InvalidOperationException($"The {name} has no layout parent.");
        var screen = control.RectangleToScreen(control.ClientRectangle);
        var parentBounds = parent.RectangleToScreen(parent.ClientRectangle);
        if (control.Width <= 1 || control.Height <= 1 || !parentBounds.Contains(screen))
            throw new InvalidOperationException($"The {name} is clipped or outside its parent. Control={screen}; Parent={parentBounds}.");
    }

    private static void ValidateLabelText(Label label, string name)
    {
        var padding = label.Padding;
        var maxWidth = Math.Max(1, label.ClientSize.Width - padding.Horizontal);
        var maxHeight = Math.Max(1, label.ClientSize.Height - padding.Vertical);
        var measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(maxWidth, 4096), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        if (measured.Height > maxHeight + 3)
#if NET
            throw new InvalidOperationException($"The {name} text is clipped. Needed={measured}; Available={label.ClientSize}; Dpi={label.DeviceDpi}; Font={label.Font.Name} {label.Font.SizeInPoints}pt; Parent={label.Parent?.ClientSize}.");
#else
            throw new InvalidOperationException($"The {name} text is clipped. Needed={measured}; Available={label.ClientSize}; Dpi=96; Font={label.Font.Name} {label.Font.SizeInPoints}pt; Parent={label.Parent?.ClientSize}.");
#endif
    }

    private static void ValidateButtonText(Button button, string expectedText)
    {
        if (!string.Equals(button.Text, expectedText, StringComparison.Ordinal))
            throw new InvalidOperationException($"The button text changed unexpectedly. Expected='{expectedText}' Actual='{button.Text}'.");
        var measured = TextRenderer.MeasureText(button.Text, button.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        if (measured.Width + button.Padding.Horizontal + 18 > button.ClientSize.Width || measured.Height + button.Padding.Vertical + 4 > button.ClientSize.Height)
            throw new InvalidOperationException($"The '{expectedText}' button text is clipped. Needed={measured}; Available={button.ClientSize}.");
    }

    internal static Image? LoadEmbeddedImage(string fileName)
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
            if (resourceName is null)
                return null;
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
                return null;
            using var source = Image.FromStream(stream);
            return new Bitmap(source);
        }
        catch
        {
            return null;
        }
    }

    private static Icon? TryLoadIcon()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));
            if (resourceName is null)
                return null;
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
                return null;
            using var icon = new Icon(stream);
            return (Icon)icon.Clone();
        }
        catch
        {
            return null;
        }
    }

    private void OnAgreementCheckedChanged(object? sender, EventArgs e)
    {
        _acceptButton.Enabled = _reachedAgreementEnd && _agreementCheckBox.Checked;
        _statusLabel.Text = _agreementCheckBox.Checked
            ? "Ready to save your acceptance and continue."
            : _reachedAgreementEnd ? "Review complete. Check the acknowledgement box to continue." : "Scroll to the end of the agreement to continue.";
        AcceptButton = _acceptButton.Enabled ? _acceptButton : null;
    }

    private void OnPrivacyDialogKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.KeyCode == Keys.Escape)
        {
            DialogResult = _reviewOnly ? DialogResult.OK : DialogResult.Cancel;
            Close();
            eventArgs.Handled = true;
        }
    }
}
