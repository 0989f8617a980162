/*
 * Shows a modal dialog where the user types an existing Artifact Signing endpoint, account name
 * and certificate profile name. Confirm runs from the OK button, or from Enter through
 * AcceptButton, and checks the fields in order: endpoint, then account, then profile. It stops at
 * the first failure, shows that message in the red label and focuses the failing box. Only a fully
 * valid entry sets Resource and DialogResult.OK, which closes the form; Cancel or Escape leave
 * Resource null. Editing any box clears the error text.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CynoVan.AzureSigningProgram;

internal sealed class ManualSigningResourceDialog : Form
{
    private readonly TextBox _endpointBox = new() { Name = "endpoint", AccessibleName = "Artifact Signing endpoint" };
    private readonly TextBox _accountBox = new() { Name = "account", AccessibleName = "Artifact Signing account name" };
    private readonly TextBox _profileBox = new() { Name = "profile", AccessibleName = "Certificate profile name" };
    private readonly Label _errorLabel = new() { Name = "error", AutoSize = true, ForeColor = Theme.Red, Font = Theme.Font(8.8F, FontStyle.Bold), UseMnemonic = false, Margin = new Padding(0, 4, 0, 8) };
    private readonly Button _okButton = new() { Name = "ok", Text = "Use this resource", UseMnemonic = false };
    private readonly Button _cancelButton = new() { Name = "cancel", Text = "Cancel", UseMnemonic = false, DialogResult = DialogResult.Cancel };

    internal ManualSigningResourceDialog()
    {
        Text = "CynoVan ArtifactTrust Pro GUI - Existing Artifact Signing resource";
        Font = Theme.Font(9F);
        BackColor = Theme.Canvas;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(620, 420);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(28, 22, 28, 20), BackColor = Theme.Canvas };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // With the 620 px client width and 28 px side padding, this is 620 - 56 = 564. Every
        // wrapped label is capped at that width, so long text grows downward instead of widening
        // the dialog.
        var width = ClientSize.Width - layout.Padding.Horizontal;
        layout.Controls.Add(TextLabel("Use an existing Artifact Signing resource", 14F, FontStyle.Bold, Theme.Ink900, width, 6));
        layout.Controls.Add(TextLabel("Enter the values shown in the Azure portal for an Artifact Signing account and certificate profile that already exist. Nothing is created or changed in Azure; Microsoft checks your access when you sign.", 9F, FontStyle.Regular, Theme.Ink600, width, 14));
        AddField(layout, "Artifact Signing endpoint (for example https://eus.codesigning.azure.net)", _endpointBox, width);
        AddField(layout, "Account name", _accountBox, width);
        AddField(layout, "Certificate profile name", _profileBox, width);
        // The same cap makes a long error message wrap within the dialog.
        _errorLabel.MaximumSize = new Size(width, 0);
        layout.Controls.Add(_errorLabel);
        layout.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas, Margin = Padding.Empty });

        // Right-to-left flow puts the first control added, the OK button, at the right edge, with
        // Cancel to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty, BackColor = Theme.Canvas };
        Theme.ConfigureButton(_okButton, primary: true);
        Theme.ConfigureButton(_cancelButton, primary: false);
        Theme.FitButtonCaption(_okButton, 170);
        Theme.FitButtonCaption(_cancelButton, 110);
        _okButton.Margin = new Padding(8, 0, 0, 0);
        _cancelButton.Margin = Padding.Empty;
        buttons.Controls.Add(_okButton);
        buttons.Controls.Add(_cancelButton);
        layout.Controls.Add(buttons);
        // Rows are styled only after all controls are added, so the count is known. The 11
        // controls are: two intro labels, three caption/box pairs, the error label, the filler
        // panel and the button row. Index 9, the filler, takes the 100% row and pushes the buttons
        // to the bottom; every other row sizes to its content.
        for (var row = 0; row < layout.Controls.Count; row++)
            layout.RowStyles.Add(row == layout.Controls.Count - 2 ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);

        AcceptButton = _okButton;
        CancelButton = _cancelButton;
        // The OK button has no DialogResult of its own, so the form stays open unless Confirm sets
        // one.
        _okButton.Click += (_, _) => Confirm();
        foreach (var box in new[] { _endpointBox, _accountBox, _profileBox })
            box.TextChanged += (_, _) => _errorLabel.Text = string.Empty;
    }

    /// <summary>
    /// Stays null until Confirm succeeds; it then holds the trimmed values.
    /// </summary>
    internal ManualSigningResource? Resource { get; private set; }

    private void Confirm()
    {
        var endpoint = _endpointBox.Text.Trim();
        var account = _accountBox.Text.Trim();
        var profile = _profileBox.Text.Trim();
        TextBox field;
        string? error;
        // Each assignment inside a condition keeps the first failing message, and field records
        // which box to focus, so only one error shows at a time.
        if ((error = ValidateEndpoint(endpoint)) is not null) field = _endpointBox;
        else if ((error = ValidateName(account, "account name")) is not null) field = _accountBox;
        else if ((error = ValidateName(profile, "certificate profile name")) is not null) field = _profileBox;
        else
        {
            Resource = new ManualSigningResource(endpoint, account, profile);
            DialogResult = DialogResult.OK;
            return;
        }
        _errorLabel.Text = error;
        field.Focus();
    }

    private static string? ValidateEndpoint(string endpoint)
    {
        const string example = "for example https://eus.codesigning.azure.net";
        if (endpoint.Length == 0)
            return $"Enter the Artifact Signing endpoint, {example}.";
        // Absolute parsing rejects bare host text such as eus.codesigning.azure.net, and a plain
        // http address fails the scheme test.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return $"The endpoint must be a complete https:// address, {example}.";
        var labels = uri.Host.Split('.');
        if (uri.HostNameType != UriHostNameType.Dns || labels.Length < 3 || labels[0].Length == 0 || !labels[0].All(char.IsLetterOrDigit))
            return $"The endpoint's host must start with the account's region, {example}.";
        return null;
    }

    private static string? ValidateName(string value, string name)
    {
        // Only emptiness after trimming is checked; any other characters are accepted here.
        return value.Length == 0 ? $"Enter the {name}." : null;
    }

    /// <summary>
    /// Each field takes two rows: a bold caption, then the box stretched across the column with a
    /// 12 px gap below.
    /// </summary>
    private static void AddField(TableLayoutPanel layout, string caption, TextBox box, int width)
    {
        layout.Controls.Add(TextLabel(caption, 9F, FontStyle.Bold, Theme.Ink900, width, 4));
        box.Font = Theme.Font(10F);
        box.Dock = DockStyle.Fill;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Margin = new Padding(0, 0, 0, 12);
        layout.Controls.Add(box);
    }

    private static Label TextLabel(string text, float size, FontStyle style, Color color, int width, int gap)
    {
        // MaximumSize with height 0 lets an AutoSize label wrap at the given width and grow in
        // height without limit; gap becomes the bottom margin.
        return new Label { Text = text, AutoSize = true, MaximumSize = new Size(width, 0), Font = Theme.Font(size, style), ForeColor = color, UseMnemonic = false, Margin = new Padding(0, 0, 0, gap) };
    }
}
