/*
 * Nested helpers of MainForm that either run one asynchronous step of the Azure signing workflow
 * or size parts of the window to fit their wrapped text. Each workflow scope holds the form as
 * owner plus the inputs its caller sets. It wraps a Progress<WorkflowProgress> around a form
 * handler, awaits the owner's workflow object, and writes results back into form fields and public
 * flags that the caller reads after the await. Each arrangement class measures labels with
 * Theme.LabelHeight at the current width and writes heights into TableLayoutPanel row styles or
 * control bounds. An arranging flag stops the layout events raised by those writes from
 * re-entering.
 */
namespace CynoVan.AzureSigningProgram;

internal sealed partial class MainForm : Form
{
    private sealed partial class SuccessCardArrangement
    {
        /// <summary>
        /// Fits the result card to its text: the header row comes from headline and subheadline
        /// heights, the table rows from the four detail values, and then the card height is the sum
        /// of its rows.
        /// </summary>
        internal void Arrange()
        {
            // The arranging check stops the card.Height change below from recursing through the
            // layout events it raises. Widths under 300 dp are skipped, so the previous sizes stay
            // in place.
            if (arranging || card.ClientSize.Width < Theme.Dp(card, 300))
            {
                return;
            }

            arranging = true;
            // The finally block clears the flag even if a measurement throws, so later resizes
            // still arrange.
            try
            {
                int width = Math.Max(1, card.ClientSize.Width - card.Padding.Horizontal);
                // The title wraps beside a 78 dp column. For example, a 700 px card with 40 px
                // horizontal padding leaves 660 px, and with Dp(78) = 78 and 20 px header padding
                // the titles wrap at 562 px.
                int titleWidth = Math.Max(1, width - Theme.Dp(card, 78) - headerText.Padding.Horizontal);
                int titleH = Math.Max(Theme.Dp(card, 44), Theme.LabelHeight(owner._successHeadline, titleWidth));
                int subtitleH = Theme.LabelHeight(owner._successSubheadline, titleWidth);
                headerText.RowStyles[0].Height = titleH;
                // The header row is at least 98 dp tall, otherwise the title and subtitle heights
                // plus header padding plus 8 dp of spacing.
                int headerH = Math.Max(Theme.Dp(card, 98), titleH + subtitleH + headerText.Padding.Vertical + Theme.Dp(card, 8));
                layout.RowStyles[0].Height = headerH;

                // Values wrap in the width left after a 170 dp label column and the table padding.
                int valueWidth = Math.Max(1, width - table.Padding.Horizontal - Theme.Dp(card, 170));
                // tableH starts with the table's own padding and margin, then gains each row
                // height in the loop.
                int tableH = table.Padding.Vertical + table.Margin.Vertical;
                Label[] values = new Label[] { owner._successFile, owner._successPublisher, owner._successHash, owner._successTimestamp };
                for (int i = 0; i < values.Length; i++)
                {
                    // Each row is at least 52 dp. A value measuring 80 px with 8 px vertical
                    // margin gives 88 px, which wins over a 52 px minimum.
                    int rowH = Math.Max(Theme.Dp(card, 52), Theme.LabelHeight(values[i], valueWidth - values[i].Margin.Horizontal) + values[i].Margin.Vertical);
                    // The row is switched to Absolute so the Height written next is honored
                    // instead of being treated as a percent or ignored by AutoSize.
                    table.RowStyles[i].SizeType = SizeType.Absolute;
                    table.RowStyles[i].Height = rowH;
                    tableH += rowH;
                }
                // The table row never shrinks below 250 dp, even if all four values are short.
                layout.RowStyles[1].Height = Math.Max(Theme.Dp(card, 250), tableH);

                int reportH = Math.Max(Theme.Dp(card, 58), Theme.LabelHeight(owner._reportStatus, width));
                layout.RowStyles[3].SizeType = SizeType.Absolute;
                layout.RowStyles[3].Height = reportH;
                // Row 2 is counted as a fixed 72 dp. The height is written only when it differs,
                // to avoid a needless layout pass.
                int requiredCardHeight = card.Padding.Vertical + headerH + (int)layout.RowStyles[1].Height + Theme.Dp(card, 72) + reportH;
                if (card.Height != requiredCardHeight)
                {
                    card.Height = requiredCardHeight;
                }
            }
            finally
            {
                arranging = false;
            }
        }
    }

    /// <summary>
    /// Restores a saved sign-in. The caller reads restoredIdentity after awaiting RestoreAsync.
    /// </summary>
    private sealed class SignInRestoreScope
    {
        public MainForm owner;

        public AzureIdentity restoredIdentity;

        internal async Task RestoreAsync(CancellationToken ct)
        {
            // A Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // this handler can touch controls. It shows the identity panel in light blue, with the
            // stage as the name and the detail text below it.
            Progress<WorkflowProgress> progress = new(p =>
            {
                owner._footerStatus.Text = p.Detail;
                owner._identityPanel.Visible = true;
                owner._identityPanel.BackColor = Color.FromArgb(239, 248, 255);
                owner._identityDetails.BackColor = owner._identityPanel.BackColor;
                owner._identityName.ForeColor = Theme.Blue500;
                owner._identityName.Text = p.Stage;
                owner._identityDetails.Text = p.Detail;
            });
            restoredIdentity = await owner._workflow.TryRestoreSignInAsync(progress, ct);
        }
    }

    private sealed class SignInScope
    {
        public MainForm owner;

        public bool signInCompleted;

        internal async Task SignInAsync(CancellationToken ct)
        {
            // An existing identity is signed out, with its remembered directory forgotten, and the
            // form state is cleared before a new sign-in starts, so two accounts' state never mix.
            if (owner._identity != null)
            {
                await owner._workflow.SignOutAsync(forgetRememberedDirectory: true, ct);
                owner.ClearAzureAccountState();
            }

            owner._signInButton.Text = "Waiting for Microsoft…";
            Progress<WorkflowProgress> progress = new(ShowProgress);
            AzureIdentity identity = await owner._workflow.SignInAsync(progress, ct);
            owner.BindIdentity(identity);
            owner.RestoreForegroundAfterBrowserSignIn();
            owner._footerStatus.Text = "Microsoft sign-in completed and saved for this Windows account.";
            // This flag is set only after every await above completes. A throw or cancellation
            // leaves it false for the caller to check.
            signInCompleted = true;
        }

        /// <summary>
        /// Shows progress the same way as the restore handler: the identity panel turns light blue
        /// and shows the stage and detail.
        /// </summary>
        internal void ShowProgress(WorkflowProgress p)
        {
            owner._footerStatus.Text = p.Detail;
            owner._identityPanel.Visible = true;
            owner._identityPanel.BackColor = Color.FromArgb(239, 248, 255);
            owner._identityDetails.BackColor = owner._identityPanel.BackColor;
            owner._identityName.ForeColor = Theme.Blue500;
            owner._identityName.Text = p.Stage;
            owner._identityDetails.Text = p.Detail;
        }
    }

    /// <summary>
    /// A null subscriptionId means discovery covers everything and a subscription is picked
    /// automatically.
    /// </summary>
    private sealed class DiscoveryScope
    {
        public MainForm owner;

        public string subscriptionId;

        public bool discoveryCompleted;

        internal async Task DiscoverAsync(CancellationToken ct)
        {
            owner._azureHint.Text = WithCertificateEmailNotice("Discovering your Azure subscriptions and signing resources…");
            Progress<WorkflowProgress> progress = new(ShowProgress);
            AzureDiscoveryResult result = await owner._workflow.DiscoverAzureResourcesAsync(owner._identity, subscriptionId, progress, ct);
            // The result must be stored before the next line runs, because HasSigningAccount reads
            // owner._azureResources.Accounts.
            owner._azureResources = result;
            // With no requested id, the first subscription owning a signing account is chosen. If
            // none owns one, the id stays null and no selection is made.
            owner._discoveredSubscriptionId = subscriptionId ?? result.Subscriptions.FirstOrDefault(HasSigningAccount)?.Id;
            // The subscription list is bound only once. Later discoveries keep the first list but
            // still update the selection below.
            if (owner._subscriptionBox.DataSource == null)
            {
                owner._subscriptionBox.DisplayMember = "Name";
                owner._subscriptionBox.DataSource = result.Subscriptions.ToList();
            }

            if (!string.IsNullOrWhiteSpace(owner._discoveredSubscriptionId))
            {
                int selectedIndex = -1;
                // This is a case-insensitive linear search. If no entry matches, selectedIndex
                // stays -1 and the current selection is left alone.
                for (int index = 0; index < owner._subscriptionBox.Items.Count; index++)
                {
                    if (owner._subscriptionBox.Items[index] is AzureSubscription entry && entry.Id.Equals(owner._discoveredSubscriptionId, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = index;
                        break;
                    }
                }

                if (selectedIndex >= 0)
                {
                    owner._subscriptionBox.SelectedIndex = selectedIndex;
                }
            }

            owner.RefreshAzureSelections();
            owner._azureHint.Text = WithCertificateEmailNotice(owner._azureResources.Subscriptions.Count != 0 ? "Select an existing subscription, signing account, and certificate profile. The program will verify access before signing." : "No accessible Azure subscriptions were found for this Microsoft account.");
            discoveryCompleted = true;
        }

        internal void ShowProgress(WorkflowProgress p)
        {
            owner._azureHint.Text = WithCertificateEmailNotice(p.Detail);
        }

        internal bool HasSigningAccount(AzureSubscription subscription)
        {
            // Accounts match by resource-ID prefix. The trailing slash means subscription "abc"
            // matches "/subscriptions/abc/resourceGroups/…" but not "/subscriptions/abcd/…".
            return owner._azureResources.Accounts.Any(account => account.ResourceId.StartsWith("/subscriptions/" + subscription.Id + "/", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The caller fills every field before calling SignAsync.
    /// </summary>
    private sealed class BatchSigningScope
    {
        public IReadOnlyList<string> files;

        public AzureSubscription subscription;

        public SigningAccount account;

        public CertificateProfile profile;

        public MainForm owner;

        internal async Task SignAsync(CancellationToken ct)
        {
            // One request is built per file, in input order.
            SigningRequest[] requests = files.Select(CreateRequest).ToArray();
            Progress<WorkflowProgress> progress = new(owner.ApplyProgress);
            BatchSigningResult result = await BatchSigning.RunAsync(owner._workflow, requests, progress, ct);
            // The result is stored before binding and switching to page 6. If RunAsync throws,
            // these steps are skipped and _batchResult keeps its earlier value.
            owner._batchResult = result;
            owner.BindBatchResult(owner._batchResult);
            owner.ShowPage(6);
        }

        internal SigningRequest CreateRequest(string file)
        {
            // Batch requests use the Microsoft timestamp URL, a description built from the file
            // name, and false for the final flag.
            return new SigningRequest(file, subscription, account, profile, "http://timestamp.acs.microsoft.com", "ArtifactTrust Pro GUI signed file: " + Path.GetFileName(file), false);
        }
    }

    private sealed class PrerequisiteDiagnosticScope
    {
        public string diagnostic;

        /// <summary>
        /// The (item, index) signature fits the indexed Select overload. Position decides the
        /// state: 0 Ready, 1 Missing, 2 Installing, 3 RestartRequired, 4 Failed, and 5 or more
        /// Pending.
        /// </summary>
        internal PrerequisiteCheck ApplyDiagnostic(PrerequisiteCheck item, int index)
        {
            // The with expression copies the record, so the input item is left unchanged.
            PrerequisiteCheck result = item with { State = index switch
            {
                0 => CheckState.Ready,
                1 => CheckState.Missing,
                2 => CheckState.Installing,
                3 => CheckState.RestartRequired,
                4 => CheckState.Failed,
                _ => CheckState.Pending
            } };
            // Every returned item gets the same diagnostic text, whatever its index.
            result.Detail = diagnostic;
            return result;
        }
    }

    private sealed class HeaderArrangement
    {
        public Panel header;

        public bool arranging;

        public TableLayoutPanel layout;

        public TableLayoutPanel copy;

        public MainForm owner;

        internal void PaintBorder(object? sender, PaintEventArgs e)
        {
            using Pen pen = new(Theme.Border);
            // The border is drawn at Height - 1 so it stays inside the header's painted area.
            e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        }

        internal void Arrange()
        {
            // The height lives in the parent's row style, so a header outside a TableLayoutPanel
            // is not arranged.
            if (arranging || header.Parent is not TableLayoutPanel parent || header.ClientSize.Width < Theme.Dp(header, 300))
            {
                return;
            }

            arranging = true;
            try
            {
                // Text wraps in the header width minus the header padding, the fixed column 1
                // width, and the copy panel's margin and padding.
                int width = Math.Max(1, header.ClientSize.Width - header.Padding.Horizontal - (int)layout.ColumnStyles[1].Width - copy.Margin.Horizontal - copy.Padding.Horizontal);
                int titleH = Theme.LabelHeight(owner._headerTitle, width);
                int copyH = Theme.LabelHeight(owner._headerSubtitle, width);
                // Row heights are written only when they change, so an unchanged measurement
                // raises no further layout.
                if (copy.RowStyles[0].Height != titleH)
                {
                    copy.RowStyles[0].Height = titleH;
                }

                if (copy.RowStyles[1].Height != copyH)
                {
                    copy.RowStyles[1].Height = copyH;
                }

                // The header is at least 124 dp, otherwise its padding, the copy panel's spacing
                // and both text heights.
                int required = Math.Max(Theme.Dp(header, 124), header.Padding.Vertical + copy.Margin.Vertical + copy.Padding.Vertical + titleH + copyH);
                int row = parent.GetRow(header);
                // GetRow returns -1 when the header has no assigned row, so the range check skips
                // the write.
                if (row >= 0 && row < parent.RowStyles.Count && parent.RowStyles[row].Height != required)
                {
                    parent.RowStyles[row].Height = required;
                }
            }
            finally
            {
                arranging = false;
            }
        }

        /// <summary>
        /// These adapters give Arrange the Layout and plain EventArgs handler signatures.
        /// </summary>
        internal void ArrangeOnLayout(object? sender, LayoutEventArgs e)
        {
            Arrange();
        }

        internal void ArrangeOnChange(object? sender, EventArgs e)
        {
            Arrange();
        }
    }

    private sealed class FooterArrangement
    {
        public Panel footer;

        public bool arranging;

        public MainForm owner;

        internal void PaintBorder(object? sender, PaintEventArgs e)
        {
            using Pen pen = new(Theme.Border);
            // The footer border is a line along the top edge at y = 0.
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        }

        internal void Arrange()
        {
            if (arranging || footer.Parent is not TableLayoutPanel parent)
            {
                return;
            }

            arranging = true;
            try
            {
                // The taller of the Next and Back minimum heights, each including its margin, sets
                // the button band.
                int buttonHeight = Math.Max(owner._nextButton.MinimumSize.Height + owner._nextButton.Margin.Vertical, owner._backButton.MinimumSize.Height + owner._backButton.Margin.Vertical);
                // For example, a 40 px button with 8 px margin and 24 px footer padding needs 72
                // px, so the 92 dp floor wins at Dp(92) = 92.
                int required = Math.Max(Theme.Dp(footer, 92), buttonHeight + footer.Padding.Vertical);
                int row = parent.GetRow(footer);
                if (row >= 0 && row < parent.RowStyles.Count && parent.RowStyles[row].Height != required)
                {
                    parent.RowStyles[row].Height = required;
                }
            }
            finally
            {
                arranging = false;
            }
        }

        internal void ArrangeOnLayout(object? sender, LayoutEventArgs e)
        {
            Arrange();
        }

        internal void ArrangeOnChange(object? sender, EventArgs e)
        {
            Arrange();
        }
    }

    private sealed class SignInCardArrangement
    {
        public bool arranging;

        public RoundedPanel card;

        public Label emblem;

        public Label heading;

        public Label security;

        public Label noticeEyebrow;

        public Label noticeTitle;

        public Label noticeSteps;

        public Label noticeBody;

        public RoundedPanel firstConnection;

        public MainForm owner;

        /// <summary>
        /// Places controls absolutely with SetBounds from top to bottom, advancing y, and then sets
        /// the card height to the final y.
        /// </summary>
        internal void Arrange()
        {
            if (arranging || card.ClientSize.Width < Theme.Dp(card, 300))
            {
                return;
            }

            arranging = true;
            try
            {
                int pad = Scale(26);
                // At 580 dp and wider, the emblem shows and text starts 110 dp in. Narrower cards
                // hide it and start text at the padding.
                bool grouped = card.ClientSize.Width >= Scale(580);
                emblem.Visible = grouped;
                emblem.SetBounds(pad, pad, Scale(58), Scale(58));
                int textLeft = grouped ? Scale(110) : pad;
                // Text width never drops below 160 dp, even if that extends past the card's right
                // padding.
                int textWidth = Math.Max(Scale(160), card.ClientSize.Width - textLeft - pad);
                int y = pad;
                heading.SetBounds(textLeft, y, textWidth, Theme.LabelHeight(heading, textWidth));
                y += heading.Height + Scale(10);
                security.SetBounds(textLeft, y, textWidth, Theme.LabelHeight(security, textWidth));
                y += security.Height + Scale(16);
                int innerWidth = Math.Max(1, textWidth - Scale(32));
                int noticeY = Scale(14);
                Label[] noticeLabels = new Label[] { noticeEyebrow, noticeTitle, noticeSteps, noticeBody };
                foreach (Label notice in noticeLabels)
                {
                    // Notice labels sit inside firstConnection at 16 dp from its left. noticeY
                    // accumulates their heights plus 6 dp gaps and then sizes the panel.
                    notice.SetBounds(Scale(16), noticeY, innerWidth, Theme.LabelHeight(notice, innerWidth));
                    noticeY += notice.Height + Scale(6);
                }

                firstConnection.SetBounds(textLeft, y, textWidth, noticeY + Scale(8));
                y += firstConnection.Height + Scale(16);
                owner._signInButton.SetBounds(textLeft, y, owner._signInButton.MinimumSize.Width, Scale(46));
                int secondX = textLeft + owner._signInButton.Width + Scale(12);
                // The secondary button stacks 56 dp below when both buttons plus a 12 dp gap
                // exceed the text width.
                bool stackSecond = owner._signInButton.Width + Scale(12) + owner._signInSecondaryButton.MinimumSize.Width > textWidth;
                owner._signInSecondaryButton.SetBounds(stackSecond ? textLeft : secondX, stackSecond ? y + Scale(56) : y, owner._signInSecondaryButton.MinimumSize.Width, Scale(46));
                // The stacked row is counted only when the secondary button is visible, although
                // its bounds are set either way.
                y += Scale(46) + (owner._signInSecondaryButton.Visible && stackSecond ? Scale(56) : 0) + Scale(16);
                int identityTextWidth = Math.Max(1, textWidth - Scale(28));
                owner._identityName.SetBounds(Scale(14), Scale(10), identityTextWidth, Theme.LabelHeight(owner._identityName, identityTextWidth));
                owner._identityDetails.SetBounds(Scale(14), owner._identityName.Bottom + Scale(4), identityTextWidth, Scale(44));
                owner._identityPanel.SetBounds(textLeft, y, textWidth, owner._identityDetails.Bottom + Scale(10));
                // Identity bounds are always computed, but the panel adds height only while
                // visible, so a hidden panel leaves no gap.
                if (owner._identityPanel.Visible)
                {
                    y += owner._identityPanel.Height + Scale(8);
                }

                int required = y + pad;
                if (card.Height != required)
                {
                    card.Height = required;
                }
            }
            finally
            {
                arranging = false;
            }
        }

        /// <summary>
        /// Scale converts a dp value through Theme.Dp for this card.
        /// </summary>
        internal int Scale(int value)
        {
            return Theme.Dp(card, value);
        }

        internal void ArrangeOnLayout(object? sender, LayoutEventArgs e)
        {
            Arrange();
        }

        internal void ArrangeOnChange(object? sender, EventArgs e)
        {
            Arrange();
        }
    }
}
