namespace CynoVan.AzureSigningProgram;

internal sealed partial class MainForm : Form
{
    private const string CertificateEmailNotice =
        "Email addresses are never placed in Public Trust certificates: Windows shows the validated organization or individual of the certificate profile as the publisher.";

    private readonly ISigningWorkflow _workflow;
    private readonly bool _startupProbe;
    private readonly Image? _signingSeal;
    private readonly List<Panel> _pages = [];
    private readonly List<StepNavItem> _stepItems = [];
    private readonly Dictionary<string, StatusCard> _statusCards = new(StringComparer.OrdinalIgnoreCase);

    private readonly Label _headerTitle = new();
    private readonly Label _headerSubtitle = new();
    private readonly Label _footerStatus = new();
    private readonly Button _backButton = new() { Text = "Back" };
    private readonly Button _nextButton = new() { Text = "Continue" };
    private readonly Panel _connectedAccountPanel = new();
    private readonly Label _connectedAccountName = new();
    private readonly Label _connectedAccountDetail = new();
    private readonly Button _globalSignOutButton = new() { Text = "Sign out of this program" };
    private readonly LinkLabel _privacyLink = new() { Text = "Privacy agreement" };

    private readonly Panel _prerequisiteList = new();
    private readonly Label _prerequisiteSummary = new();
    private readonly Button _retrySetupButton = new() { Text = "Retry setup" };
    private readonly Button _cancelSetupButton = new() { Text = "Cancel setup" };

    private readonly Button _signInButton = new() { Text = "Sign in with Microsoft" };
    private readonly Button _signInSecondaryButton = new() { Text = "Cancel sign-in" };
    private readonly Panel _identityPanel = new();
    private readonly Label _identityName = new();
    private readonly TextBox _identityDetails = new();

    private readonly ComboBox _subscriptionBox = new();
    private readonly ComboBox _accountBox = new();
    private readonly ComboBox _profileBox = new();
    private readonly Label _endpointValue = new();
    private readonly Label _azureHint = new();
    private readonly Button _manualResourceButton = new() { Text = "Use an existing resource manually…" };

    private readonly Button _chooseFileButton = new() { Text = "Choose files…" };
    private readonly Label _fileName = new() { Text = "No file selected" };
    private readonly Label _filePath = new() { Text = "—" };
    private readonly Label _fileSize = new() { Text = "—" };
    private readonly Label _fileHash = new() { Text = "—" };
    private readonly Label _signatureState = new() { Text = "—" };

    private Label _signingIntroText = new();
    private readonly ProgressBar _progressBar = new();
    private readonly Label _progressStage = new();
    private readonly Label _progressDetail = new();
    private readonly TextBox _activityLog = new();
    private readonly Button _cancelButton = new() { Text = "Cancel signing" };

    private Label _successMark = new();
    private readonly Label _successHeadline = new();
    private readonly Label _successSubheadline = new();
    private readonly Label _successFile = new();
    private readonly Label _successPublisher = new();
    private readonly Label _successHash = new();
    private readonly Label _successTimestamp = new();
    private readonly Label _reportStatus = new();
    private Control _singleResultDetails = new Panel();
    private readonly Panel _batchSummaryHost = new();
    private readonly TextBox _batchSummary = new();
    private readonly Button _openReportButton = new() { Text = "Open signing report" };
    private readonly Button _openFolderButton = new() { Text = "Open file location" };
    private readonly Button _copyHashButton = new() { Text = "Copy SHA-256" };
    private SuccessCardArrangement? _successArrangement;

    private int _pageIndex;
    private bool _busy;
    private bool _closeRequested;
    private bool _automaticSetupStarted;
    private bool _preparingSystem;
    private bool _setupFailed;
    private bool _setupCanceled;
    private bool _setupRestartRequired;
    private bool _signInInProgress;
    private CancellationTokenSource? _operationCts;
    private IReadOnlyList<PrerequisiteCheck> _prerequisites = [];
    private AzureIdentity? _identity;
    private AzureDiscoveryResult? _azureResources;
    private string? _discoveredSubscriptionId;
    private string? _selectedFile;
    private SigningResult? _result;
    private BatchSigningResult? _batchResult;

    internal MainForm(ISigningWorkflow workflow, bool startupProbe)
    {
        _workflow = workflow;
        _startupProbe = startupProbe;
        _signingSeal = PrivacyAgreementForm.LoadEmbeddedImage("signing-seal.png");
        Text = "CynoVan ArtifactTrust Pro GUI";
        Icon = TryLoadIcon();
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1120, 760);
        ClientSize = new Size(1240, 820);
        BackColor = Theme.Canvas;
        Font = Theme.Font(9F);
        KeyPreview = true;

        BuildShell();
        WireEvents();
        ShowPage(0);
    }

    internal void RequestFatalClose()
    {
        _closeRequested = true;
        if (_busy)
        {
            _operationCts?.Cancel();
            return;
        }
        Close();
    }

    internal async Task RunNonMutatingReadinessProbeAsync(CancellationToken cancellationToken)
    {
        ShowPage(1);
        var checks = await _workflow.CheckPrerequisitesAsync(cancellationToken);
        if (checks.Count != CreateCheckingPrerequisites().Count)
            throw new InvalidOperationException($"The readiness check returned {checks.Count} components.");
        var scope = new PrerequisiteDiagnosticScope
        {
            diagnostic = "Startup probe: every readiness state is shown with a long diagnostic line to prove that status cards keep their text readable."
        };
        PopulatePrerequisites(checks.Select(scope.ApplyDiagnostic).ToArray());
        foreach (var card in _statusCards.Values)
        {
            if (!card.HasReadableLayout(out var reason))
                throw new InvalidOperationException(reason);
        }
        ShowPage(0);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_busy)
        {
            // Child installers and signing must finish or stop before the window goes away.
            e.Cancel = true;
            _closeRequested = true;
            _footerStatus.Text = "Stopping the current operation safely • the window closes when it has finished.";
            if (_preparingSystem) RequestSetupCancellation();
            else _operationCts?.Cancel();
            return;
        }
        base.OnFormClosing(e);
    }

    private void BuildShell()
    {
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Canvas };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 264F));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shell.Controls.Add(BuildSidebar(), 0, 0);

        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Canvas };
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 124F));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
        main.Controls.Add(BuildHeader(), 0, 0);

        var content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Theme.Canvas };
        _pages.AddRange(new[]
        {
            BuildWelcomePage(), BuildPrerequisitesPage(), BuildSignInPage(), BuildAzurePage(),
            BuildFilePage(), BuildProgressPage(), BuildSuccessPage()
        });
        foreach (var page in _pages) content.Controls.Add(page);
        main.Controls.Add(content, 0, 1);
        main.Controls.Add(BuildFooter(), 0, 2);
        shell.Controls.Add(main, 1, 0);
        Controls.Add(shell);
    }

    private Control BuildSidebar()
    {
        var sidebar = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(18, 22, 18, 18), BackColor = Theme.Navy900 };

        var steps = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 18, 0, 0) };
        string[] titles = ["Prepare this computer", "Connect to Microsoft", "Choose Azure resources", "Choose files", "Sign and verify"];
        for (var i = titles.Length - 1; i >= 0; i--)
        {
            var item = new StepNavItem { StepNumber = i + 1, StepTitle = titles[i] };
            _stepItems.Insert(0, item);
            steps.Controls.Add(item);
        }

        var brand = new Panel { Dock = DockStyle.Top, Height = 132, BackColor = Color.Transparent };
        brand.Controls.Add(new BrandMark { Location = new Point(0, 0) });
        brand.Controls.Add(new Label { Text = "ArtifactTrust\nPro GUI", Location = new Point(70, 4), Size = new Size(160, 52), Font = Theme.Font(13F, FontStyle.Bold), ForeColor = Color.White, UseMnemonic = false });
        brand.Controls.Add(new Label { Text = "SIGN WITH CONFIDENCE", Location = new Point(0, 76), Size = new Size(228, 20), Font = Theme.Font(8F, FontStyle.Bold), ForeColor = Theme.Cyan400, UseMnemonic = false });
        brand.Controls.Add(new Label { Text = "CynoVan Software Development", Location = new Point(0, 98), Size = new Size(228, 20), Font = Theme.Font(8.5F), ForeColor = Color.FromArgb(171, 197, 220), UseMnemonic = false });

        _connectedAccountPanel.Dock = DockStyle.Bottom;
        _connectedAccountPanel.Height = 150;
        _connectedAccountPanel.Padding = new Padding(12);
        _connectedAccountPanel.BackColor = Theme.Navy800;
        _connectedAccountPanel.Visible = false;
        var accountCaption = new Label { Text = "CONNECTED ACCOUNT", Dock = DockStyle.Top, Height = 22, Font = Theme.Font(7.8F, FontStyle.Bold), ForeColor = Theme.Cyan400, UseMnemonic = false };
        _connectedAccountName.Dock = DockStyle.Top;
        _connectedAccountName.Height = 24;
        _connectedAccountName.Font = Theme.Font(9.5F, FontStyle.Bold);
        _connectedAccountName.ForeColor = Color.White;
        _connectedAccountName.UseMnemonic = false;
        _connectedAccountDetail.Dock = DockStyle.Top;
        _connectedAccountDetail.Height = 36;
        _connectedAccountDetail.Font = Theme.Font(8.3F);
        _connectedAccountDetail.ForeColor = Color.FromArgb(171, 197, 220);
        _connectedAccountDetail.UseMnemonic = false;
        Theme.ConfigureButton(_globalSignOutButton, false);
        _globalSignOutButton.Dock = DockStyle.Bottom;
        _globalSignOutButton.Height = 40;
        _globalSignOutButton.Font = Theme.Font(8.8F, FontStyle.Bold);
        _globalSignOutButton.UseMnemonic = false;
        _connectedAccountPanel.Controls.Add(_globalSignOutButton);
        _connectedAccountPanel.Controls.Add(_connectedAccountDetail);
        _connectedAccountPanel.Controls.Add(_connectedAccountName);
        _connectedAccountPanel.Controls.Add(accountCaption);

        _privacyLink.Dock = DockStyle.Bottom;
        _privacyLink.Height = 30; // top-aligned: Mono draws a LinkLabel's text off its row with other alignments
        _privacyLink.Font = Theme.Font(8.5F);
        _privacyLink.LinkColor = Theme.Cyan400;
        _privacyLink.ActiveLinkColor = Color.White;
        _privacyLink.VisitedLinkColor = Theme.Cyan400;
        _privacyLink.UseMnemonic = false;

        sidebar.Controls.Add(steps);
        sidebar.Controls.Add(_privacyLink);
        sidebar.Controls.Add(_connectedAccountPanel);
        sidebar.Controls.Add(brand);
        return sidebar;
    }

    private Control BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(34, 18, 34, 14), BackColor = Theme.Surface };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Surface };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
        var copy = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Surface };
        copy.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        copy.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        _headerTitle.Dock = DockStyle.Fill;
        _headerTitle.Font = Theme.Font(18F, FontStyle.Bold);
        _headerTitle.ForeColor = Theme.Ink900;
        _headerTitle.UseMnemonic = false;
        _headerTitle.Margin = Padding.Empty;
        _headerSubtitle.Dock = DockStyle.Fill;
        _headerSubtitle.Font = Theme.Font(9.5F);
        _headerSubtitle.ForeColor = Theme.Ink600;
        _headerSubtitle.UseMnemonic = false;
        _headerSubtitle.Margin = Padding.Empty;
        copy.Controls.Add(_headerTitle, 0, 0);
        copy.Controls.Add(_headerSubtitle, 0, 1);
        layout.Controls.Add(copy, 0, 0);
        layout.Controls.Add(new Label
        {
            Text = "MICROSOFT AZURE\nARTIFACT SIGNING",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            Font = Theme.Font(8F, FontStyle.Bold),
            ForeColor = Theme.Blue500,
            UseMnemonic = false
        }, 1, 0);
        header.Controls.Add(layout);

        var arrangement = new HeaderArrangement { header = header, layout = layout, copy = copy, owner = this };
        header.Paint += arrangement.PaintBorder;
        header.Layout += arrangement.ArrangeOnLayout;
        header.SizeChanged += arrangement.ArrangeOnChange;
        _headerTitle.TextChanged += arrangement.ArrangeOnChange;
        _headerSubtitle.TextChanged += arrangement.ArrangeOnChange;
        _headerTitle.FontChanged += arrangement.ArrangeOnChange;
        _headerSubtitle.FontChanged += arrangement.ArrangeOnChange;
#if NET
        header.DpiChangedAfterParent += arrangement.ArrangeOnChange;
#endif
        return header;
    }

    private Control BuildFooter()
    {
        var footer = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(34, 20, 34, 20), BackColor = Theme.Surface };
        Theme.ConfigureButton(_nextButton, true);
        Theme.FitButtonCaption(_nextButton, 200);
        _nextButton.Dock = DockStyle.Right;
        _nextButton.UseMnemonic = false;
        Theme.ConfigureButton(_backButton, false);
        Theme.FitButtonCaption(_backButton, 110);
        _backButton.Dock = DockStyle.Right;
        _backButton.UseMnemonic = false;
        _footerStatus.Dock = DockStyle.Fill;
        _footerStatus.TextAlign = ContentAlignment.MiddleLeft;
        _footerStatus.Font = Theme.Font(8.8F);
        _footerStatus.ForeColor = Theme.Ink600;
        _footerStatus.UseMnemonic = false;
        footer.Controls.Add(_footerStatus);
        footer.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 12, BackColor = Color.Transparent });
        footer.Controls.Add(_backButton);
        footer.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 12, BackColor = Color.Transparent });
        footer.Controls.Add(_nextButton);

        var arrangement = new FooterArrangement { footer = footer, owner = this };
        footer.Paint += arrangement.PaintBorder;
        footer.Layout += arrangement.ArrangeOnLayout;
        _nextButton.SizeChanged += arrangement.ArrangeOnChange;
        _backButton.SizeChanged += arrangement.ArrangeOnChange;
#if NET
        footer.DpiChangedAfterParent += arrangement.ArrangeOnChange;
#endif
        return footer;
    }

    private Panel CreatePage() => new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        Visible = false,
        Margin = Padding.Empty,
        Padding = new Padding(34, 26, 34, 20),
        BackColor = Theme.Canvas
    };

    private static PageIntroPanel PageIntro(string eyebrow, string title, string body) => new(eyebrow, title, body);

    private Panel BuildFilePage()
    {
        var page = CreatePage();
        var card = new RoundedPanel { Dock = DockStyle.Top, Height = 420, Padding = new Padding(30), BackColor = Theme.Surface };
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 300, ColumnCount = 2, RowCount = 5, Margin = Padding.Empty };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166F));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var i = 0; i < 5; i++) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
        foreach (var value in new[] { _fileName, _filePath, _fileSize, _fileHash, _signatureState })
        {
            value.Dock = DockStyle.Fill;
            value.TextAlign = ContentAlignment.MiddleLeft;
            value.AutoEllipsis = true;
            value.UseMnemonic = false;
            value.Font = Theme.Font(9.5F);
            value.ForeColor = Theme.Ink900;
        }
        _fileHash.Font = new Font("Consolas", 9F);
        _fileName.Font = Theme.Font(10F, FontStyle.Bold);
        AddField(fields, 0, "File", _fileName);
        AddField(fields, 1, "Location", _filePath);
        AddField(fields, 2, "Size", _fileSize);
        AddField(fields, 3, "SHA-256", _fileHash);
        AddField(fields, 4, "Signature", _signatureState);

        var actions = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, 14) };
        Theme.ConfigureButton(_chooseFileButton, false);
        Theme.FitButtonCaption(_chooseFileButton, 180);
        _chooseFileButton.Dock = DockStyle.Left;
        _chooseFileButton.UseMnemonic = false;
        actions.Controls.Add(new Label
        {
            Text = "Choose one file to review before signing, or several files to sign them in order.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
            ForeColor = Theme.Ink500,
            Font = Theme.Font(8.8F),
            UseMnemonic = false
        });
        actions.Controls.Add(_chooseFileButton);
        card.Controls.Add(fields);
        card.Controls.Add(actions);
        page.Controls.Add(card);
        page.Controls.Add(PageIntro("Step 4 of 5", "Choose the file to sign", "Files that already carry a signature are not signed again. A verified unsigned backup is kept beside each file."));
        return page;
    }

    private Panel BuildProgressPage()
    {
        var page = CreatePage();
        var card = new RoundedPanel { Dock = DockStyle.Top, Height = 470, Padding = new Padding(30), BackColor = Theme.Surface };
        _progressStage.Dock = DockStyle.Top;
        _progressStage.Height = 34;
        _progressStage.Font = Theme.Font(12F, FontStyle.Bold);
        _progressStage.ForeColor = Theme.Ink900;
        _progressStage.UseMnemonic = false;
        _progressBar.Dock = DockStyle.Top;
        _progressBar.Height = 18;
        _progressBar.Minimum = 0;
        _progressBar.Maximum = 100;
        _progressDetail.Dock = DockStyle.Top;
        _progressDetail.Height = 48;
        _progressDetail.Padding = new Padding(0, 8, 0, 0);
        _progressDetail.Font = Theme.Font(9F);
        _progressDetail.ForeColor = Theme.Ink600;
        _progressDetail.UseMnemonic = false;
        _activityLog.Dock = DockStyle.Fill;
        _activityLog.Multiline = true;
        _activityLog.ReadOnly = true;
        _activityLog.ScrollBars = ScrollBars.Vertical;
        _activityLog.BorderStyle = BorderStyle.None;
        _activityLog.BackColor = Theme.Canvas;
        _activityLog.ForeColor = Theme.Ink600;
        _activityLog.Font = new Font("Consolas", 8.5F);
        _activityLog.AccessibleName = "Signing activity";
        var actions = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.Transparent, Padding = new Padding(0, 14, 0, 0) };
        Theme.ConfigureButton(_cancelButton, false);
        Theme.FitButtonCaption(_cancelButton, 168);
        _cancelButton.Dock = DockStyle.Right;
        _cancelButton.UseMnemonic = false;
        actions.Controls.Add(_cancelButton);
        card.Controls.Add(_activityLog);
        card.Controls.Add(actions);
        card.Controls.Add(_progressDetail);
        card.Controls.Add(_progressBar);
        card.Controls.Add(_progressStage);
        page.Controls.Add(card);
        var intro = PageIntro("Step 5 of 5", "Signing and verification", "Keep this window open while Microsoft signs your file.");
        _signingIntroText = intro.BodyLabel;
        page.Controls.Add(intro);
        return page;
    }

    private static void ConfigureSuccessValue(Label label, string text, bool monospace)
    {
        label.Text = text;
        label.Dock = DockStyle.Fill;
        label.AutoSize = false;
        label.AutoEllipsis = false;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.Font = monospace ? new Font("Consolas", 9F) : Theme.Font(9.5F);
        label.ForeColor = Theme.Ink900;
        label.Margin = new Padding(0, 6, 0, 6);
        label.UseMnemonic = false;
    }

    private static void AddDetailRow(TableLayoutPanel table, int row, string caption, Label value)
    {
        table.Controls.Add(new Label
        {
            Text = caption,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Theme.Font(9F, FontStyle.Bold),
            ForeColor = Theme.Ink600,
            UseMnemonic = false
        }, 0, row);
        table.Controls.Add(value, 1, row);
    }

    private void ArrangeSuccessCard(Panel card)
    {
        if (_successArrangement is null)
        {
            var layout = (TableLayoutPanel)card.Controls[0];
            var headline = (TableLayoutPanel)layout.Controls[0];
            _successArrangement = new SuccessCardArrangement
            {
                card = card,
                layout = layout,
                headerText = (TableLayoutPanel)headline.Controls[1],
                table = (TableLayoutPanel)_singleResultDetails,
                owner = this
            };
        }
        _successArrangement.Arrange();
    }

    private sealed partial class SuccessCardArrangement
    {
        public bool arranging;

        public Panel card = null!;

        public TableLayoutPanel headerText = null!;

        public TableLayoutPanel layout = null!;

        public TableLayoutPanel table = null!;

        public MainForm owner = null!;
    }
}
