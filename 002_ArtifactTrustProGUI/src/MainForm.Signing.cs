using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

namespace CynoVan.AzureSigningProgram;

internal sealed partial class MainForm: Form
{
    private void EnterManualSigningResource()
    {
        if (_busy) return;
        if (_subscriptionBox.SelectedItem is not AzureSubscription subscription)
        {
            MessageBox.Show("Select the Azure subscription that owns the existing Artifact Signing resource first.",
                "Select a subscription", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new ManualSigningResourceDialog { Icon = Icon };
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Resource is not { } resource) return;

        var accountResourceId = $"/subscriptions/{subscription.Id}/resourceGroups/ManualEntry/providers/Microsoft.CodeSigning/codeSigningAccounts/{resource.AccountName}";
        var profileResourceId = $"{accountResourceId}/certificateProfiles/{resource.CertificateProfileName}";
        var endpointHost = new Uri(resource.Endpoint).Host;
        var region = endpointHost[..endpointHost.IndexOf('.')];
        var account = new SigningAccount(resource.AccountName, "Manual entry", region, resource.Endpoint, accountResourceId);
        var profile = new CertificateProfile(resource.CertificateProfileName,
            "Active • Public Trust • Access verified during signing",
            "Existing PublicTrust profile (manual entry)", profileResourceId, "PublicTrust");
        var subscriptions = (_azureResources?.Subscriptions.ToList() ?? []).ToList();
        if (!subscriptions.Any(item => item.Id.Equals(subscription.Id, StringComparison.OrdinalIgnoreCase)))
            subscriptions.Add(subscription);
        var accounts = (_azureResources?.Accounts.Where(item => !item.ResourceId.Equals(accountResourceId, StringComparison.OrdinalIgnoreCase)).ToList() ?? []).ToList();
        accounts.Add(account);
        var profiles = (_azureResources?.Profiles.Where(item => !item.ResourceId.Equals(profileResourceId, StringComparison.OrdinalIgnoreCase)).ToList() ?? []).ToList();
        profiles.Add(profile);

        _azureResources = new AzureDiscoveryResult(subscriptions, accounts, profiles);
        _discoveredSubscriptionId = subscription.Id;
        RefreshAzureSelections();
        SelectAccount(accountResourceId);
        SelectProfile(profileResourceId);
        _azureHint.Text = WithCertificateEmailNotice($"Manual existing resource selected: {resource.AccountName} / {resource.CertificateProfileName} • Active PublicTrust. No role, permission, account, or profile was created or changed; Microsoft Azure will verify access when signing.");
        UpdateNavigation();
    }

    private void SelectAccount(string resourceId)
    {
        for (var index = 0; index < _accountBox.Items.Count; index++)
        {
            if (_accountBox.Items[index] is SigningAccount item &&
                item.ResourceId.Equals(resourceId, StringComparison.OrdinalIgnoreCase))
            {
                _accountBox.SelectedIndex = index;
                return;
            }
        }
    }

    private void SelectProfile(string resourceId)
    {
        for (var index = 0; index < _profileBox.Items.Count; index++)
        {
            if (_profileBox.Items[index] is CertificateProfile item &&
                item.ResourceId.Equals(resourceId, StringComparison.OrdinalIgnoreCase))
            {
                _profileBox.SelectedIndex = index;
                return;
            }
        }
    }

    private async Task ChooseFileAsync()
    {
        string[] files;
        using (var dialog = new FileSelectionDialog(_selectedFile is null ? [] : [_selectedFile], _signingSeal, Icon))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            files = [.. dialog.SelectedFiles];
        }
        if (files.Length > 1)
        {
            await SignBatchAsync(files);
            return;
        }

        var selectedFile = files[0];
        var info = new FileInfo(selectedFile);
        _selectedFile = selectedFile;
        _filePath.Text = selectedFile;
        _fileName.Text = Path.GetFileName(selectedFile);
        _fileSize.Text = FormatBytes(info.Length);
        _fileHash.Text = "Calculating…";
        _signatureState.Text = "Inspecting…";
        UpdateNavigation();

        await RunBusyAsync(async ct =>
        {
            var snapshot = await Task.Run(async () =>
            {
#if NET
                await using var stream = new FileStream(selectedFile, FileMode.Open, FileAccess.Read, FileShare.Read);
#else
                using var stream = new FileStream(selectedFile, FileMode.Open, FileAccess.Read, FileShare.Read);
#endif
                var hash = Convert.ToHexString(SHA256.HashData(stream));
                string status;
                if (Path.GetExtension(selectedFile).Equals(".ps1", StringComparison.OrdinalIgnoreCase))
                {
                    var authenticode = await SigningWorkflow.ReadAuthenticodeAsync(selectedFile, ct);
                    status = authenticode.Status.Equals("NotSigned", StringComparison.OrdinalIgnoreCase) ? "Not signed" : $"Existing script signature: {authenticode.Status}";
                }
                else
                {
                    try
                    {
                        using var certificate = X509Certificate.CreateFromSignedFile(selectedFile);
                        using var certificate2 = new X509Certificate2(certificate);
                        status = "Signed certificate detected: " + certificate2.GetNameInfo(X509NameType.SimpleName, false);
                    }
                    catch (CryptographicException)
                    {
                        status = "Not signed";
                    }
                }
                return (hash, status);
            }, ct);
            _fileHash.Text = snapshot.hash;
            _signatureState.Text = snapshot.status;
        }, "The selected file could not be inspected", showError: false);

        if (_fileHash.Text == "Calculating…") _fileHash.Text = "Unavailable";
        if (_signatureState.Text == "Inspecting…") _signatureState.Text = "Not signed or unavailable";
        UpdateNavigation();
    }

    private async Task SignBatchAsync(IReadOnlyList<string> files)
    {
        if (_busy || _subscriptionBox.SelectedItem is not AzureSubscription subscription ||
            _accountBox.SelectedItem is not SigningAccount account ||
            _profileBox.SelectedItem is not CertificateProfile profile) return;
        _result = null;
        _batchResult = null;
        _activityLog.Clear();
        _progressBar.Value = 0;
        _progressStage.Text = $"Preparing {files.Count} files";
        _progressDetail.Text = "Each file will be backed up, signed, and verified in order.";
        _signingIntroText.Text = "Keep this window open while Microsoft signs each file and its signature and timestamp are verified. No PDF reports are created for multiple files.";
        ShowPage(5);

        await RunBusyAsync(async ct =>
        {
            var scope = new BatchSigningScope { files = files, subscription = subscription, account = account, profile = profile, owner = this };
            await scope.SignAsync(ct);
        }, "The files could not be signed");

        if (_batchResult is null && _pageIndex == 5) ShowPage(4);
    }

    private void BindBatchResult(BatchSigningResult result)
    {
        _singleResultDetails.Visible = false;
        _batchSummaryHost.Visible = true;
        _batchSummaryHost.BringToFront();
        _batchSummary.Text = result.Summary;
        _batchSummary.Select(0, 0);
        _batchSummary.ScrollToCaret();
        _successHeadline.Text = result.AllSucceeded ? "Your files are professionally signed" : (result.Canceled ? "Signing was canceled" : "Signing needs attention");
        _successSubheadline.Text = result.AllSucceeded
            ? $"All {result.SignedCount} files have verified Authenticode signatures and Microsoft timestamps."
            : $"{result.SignedCount} of {result.Files.Count} files were signed and verified. See each file's status below.";
        _successMark.Text = result.AllSucceeded ? "✓" : "!";
        _successMark.BackColor = result.AllSucceeded ? Theme.Green : Theme.Amber;
        _successMark.AccessibleName = result.AllSucceeded ? "Success" : "Signing incomplete";
        _reportStatus.Text = result.AllSucceeded
            ? "No PDF report is created for multiple files. Copy SHA-256 copies the complete file list and hashes."
            : "No PDF report was created. Completed signatures are preserved; remaining files were not retried. Copy SHA-256 copies this complete summary.";
        _reportStatus.ForeColor = result.AllSucceeded ? Theme.Ink600 : Theme.Amber;
    }

    private async Task ConfirmAndSignAsync()
    {
        if (_selectedFile is null || _subscriptionBox.SelectedItem is not AzureSubscription subscription ||
            _accountBox.SelectedItem is not SigningAccount account ||
            _profileBox.SelectedItem is not CertificateProfile profile) return;
        if (!string.Equals(_signatureState.Text, "Not signed", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("The selected file already contains a signature. This release intentionally does not append or replace existing signatures. Choose an unsigned file.",
                "Already signed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show($"Ready to sign:\n\n{Path.GetFileName(_selectedFile)}\n\nAzure account: {account.Name}\nCertificate profile: {profile.Name}\n\nAn unsigned backup will be saved and SHA-256 verified beside the selected file. Microsoft Azure will then sign the selected original directly. Continue?",
            "Confirm signing", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;

        _result = null;
        _batchResult = null;
        _signingIntroText.Text = "Keep this window open while Microsoft signs the file, validates its timestamp, and generates your report.";
        ShowPage(5);
        _activityLog.Clear();
        _progressBar.Value = 0;
        await RunBusyAsync(async ct =>
        {
            var request = new SigningRequest(_selectedFile, subscription, account, profile, "http://timestamp.acs.microsoft.com",
                $"ArtifactTrust Pro GUI signed file: {Path.GetFileName(_selectedFile)}", true);
            var progress = new Progress<WorkflowProgress>(ApplyProgress);
            var result = await _workflow.SignAsync(request, progress, ct);
            _result = result;
            BindResult(_result);
            ShowPage(6);

            if (string.IsNullOrWhiteSpace(_result.ReportPath))
            {
                MessageBox.Show(
                    "The file was signed and verified successfully, but the PDF report could not be created.\n\n" +
                    (_result.ReportError ?? "No additional error detail was returned.") +
                    "\n\nThe signed file and its verified unsigned backup remain available.",
                    "Signing complete — report unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                try { await _workflow.OpenReportAsync(_result.ReportPath); }
                catch (Exception ex)
                {
                    _reportStatus.Text = "Your branded PDF verification report was created, but Windows could not open it automatically. Use Open signing report to try again.";
                    _reportStatus.ForeColor = Theme.Amber;
                    MessageBox.Show("The file was signed and verified successfully, but Windows could not automatically open the PDF report.\n\n" + ex.Message + "\n\nUse Open signing report to try again.",
                        "Signing complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }, "The file could not be signed", showError: true);

        if (_result is null && _pageIndex == 5) ShowPage(4);
    }

    private void ApplyProgress(WorkflowProgress progress)
    {
        _progressBar.Value = Math.Clamp(progress.Percent, 0, 100);
        _progressStage.Text = progress.Stage;
        _progressDetail.Text = progress.Detail;
        var time = DateTime.Now.ToString("HH:mm:ss");
        _activityLog.AppendText($"[{time}] {progress.Stage}: {progress.Detail}{Environment.NewLine}");
        _activityLog.SelectionStart = _activityLog.TextLength;
        _activityLog.ScrollToCaret();
    }

    private void BindResult(SigningResult result)
    {
        _batchSummaryHost.Visible = false;
        _singleResultDetails.Visible = true;
        _successFile.Text = AddVisualWrapOpportunities(result.FilePath);
        _successPublisher.Text = AddVisualWrapOpportunities(result.Publisher);
        _successHash.Text = result.Sha256After;
        _successTimestamp.Text = result.TimestampedAt?.ToLocalTime().ToString("MMMM d, yyyy h:mm:ss tt zzz") ??
            "Verified Microsoft RFC 3161 timestamp • authority recorded in the PDF report";
        var reportAvailable = !string.IsNullOrWhiteSpace(result.ReportPath) && File.Exists(result.ReportPath);
        _openReportButton.Enabled = reportAvailable;
        _reportStatus.Text = reportAvailable
            ? "Your branded PDF verification report has been created and opened automatically."
            : "The file is signed and verified, but the PDF report could not be created: " + (result.ReportError ?? "unknown report error");
        _reportStatus.ForeColor = reportAvailable ? Theme.Ink600 : Theme.Amber;
    }

    private static string AddVisualWrapOpportunities(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // Zero-width spaces give long paths and names places to wrap.
        return value.Replace("\\", "\\\u200B", StringComparison.Ordinal)
            .Replace("/", "/\u200B", StringComparison.Ordinal)
            .Replace(",", ",\u200B", StringComparison.Ordinal);
    }

    private async Task RunBusyAsync(Func<CancellationToken, Task> operation, string errorTitle, bool showError = true)
    {
        if (_busy) return;
        _busy = true;
        _operationCts?.Dispose();
        _operationCts = new CancellationTokenSource();
        UseWaitCursor = true;
        UpdateNavigation();
        try { await operation(_operationCts.Token); }
        catch (OperationCanceledException) { _footerStatus.Text = "Operation canceled."; }
        catch (Exception ex)
        {
            var detail = ex is WorkflowException wf ? wf.Diagnostic : null;
            if (showError)
            {
                MessageBox.Show(string.IsNullOrWhiteSpace(detail) ? ex.Message : ex.Message + "\n\nDetails: " + detail,
                    errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            _busy = false;
            UseWaitCursor = false;
            UpdateNavigation();
            if (_closeRequested && !IsDisposed && IsHandleCreated) BeginInvoke(new Action(Close));
        }
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        while (value >= 1024d && unit < units.Length - 1) { value /= 1024d; unit++; }
        return unit == 0 ? $"{bytes:N0} bytes" : $"{value:N2} {units[unit]} ({bytes:N0} bytes)";
    }

    private static string WithCertificateEmailNotice(string message) =>
        message + Environment.NewLine + Environment.NewLine + CertificateEmailNotice;

    private static Icon? TryLoadIcon()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(path)) return new Icon(path);
            var assembly = Assembly.GetExecutingAssembly();
            var resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));
            if (resource is null) return null;
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream is null) return null;
            using var icon = new Icon(stream);
            return (Icon)icon.Clone();
        }
        catch { return null; }
    }
}
