using System.Drawing.Drawing2D;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace CynoVan.AzureSigningProgram;

internal sealed partial class MainForm
{
    private bool CanContinue() => _pageIndex switch
    {
        0 => true,
        1 => _prerequisites.Count > 0 && _prerequisites.All(p => p.State == CheckState.Ready),
        2 => _identity is not null,
        3 => _subscriptionBox.SelectedItem is AzureSubscription &&
             _accountBox.SelectedItem is SigningAccount &&
             _profileBox.SelectedItem is CertificateProfile,
        4 => !string.IsNullOrWhiteSpace(_selectedFile) && File.Exists(_selectedFile) &&
             _signatureState.Text.Equals("Not signed", StringComparison.OrdinalIgnoreCase) &&
             _fileHash.Text.Length == 64 && _fileHash.Text.All(Uri.IsHexDigit),
        6 => true,
        _ => false,
    };

    private async Task ContinueAsync()
    {
        switch (_pageIndex)
        {
            case 0:
                ShowPage(1);
                await PrepareSystemAsync();
                break;
            case 1:
                if (CanContinue()) ShowPage(2);
                break;
            case 2:
                if (_identity is null) await SignInAsync();
                else
                {
                    ShowPage(3);
                    await DiscoverAzureAsync();
                }
                break;
            case 3:
                if (CanContinue()) ShowPage(4);
                break;
            case 4:
                if (CanContinue()) await ConfirmAndSignAsync();
                break;
            case 6:
                Close();
                break;
        }
    }

    private void GoBack()
    {
        if (_busy) return;
        if (_pageIndex is > 1 and < 5) ShowPage(_pageIndex - 1);
    }

    private async Task PrepareSystemAsync()
    {
        if (_preparingSystem || _busy) return;
        _preparingSystem = true;
        _setupFailed = false;
        _setupCanceled = false;
        _setupRestartRequired = false;
        ShowPage(1);
        SeedCheckingPrerequisites();
        UpdateNavigation();

        var setupReady = false;
        var restartComponents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await RunBusyAsync(async cancellationToken =>
        {
            try
            {
                var attempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    _prerequisiteSummary.Text = attempted.Count == 0
                        ? "Checking this computer…"
                        : "Rechecking installed components and dependencies…";
                    _prerequisiteSummary.ForeColor = Theme.Blue500;
                    var current = await _workflow.CheckPrerequisitesAsync(cancellationToken);
                    _prerequisites = current;
                    PopulatePrerequisites(_prerequisites);
                    UpdatePrerequisiteSummary();

                    foreach (var restartNeeded in _prerequisites.Where(item => item.RestartRequired || item.State == CheckState.RestartRequired))
                        restartComponents.Add(restartNeeded.Id);
                    if (restartComponents.Count > 0 && _prerequisites.Any(item => item.RestartRequired || item.State == CheckState.RestartRequired))
                    {
                        ShowRestartRequired(restartComponents);
                        return;
                    }

                    var failed = _prerequisites.Where(item => item.State == CheckState.Failed).ToArray();
                    if (failed.Length > 0)
                    {
                        _setupFailed = true;
                        _prerequisiteSummary.Text = failed.Length == 1
                            ? $"{failed[0].Name} needs attention before setup can continue."
                            : $"{failed.Length} system requirements need attention before setup can continue.";
                        _prerequisiteSummary.ForeColor = Theme.Red;
                        return;
                    }

                    if (_prerequisites.All(item => item.State == CheckState.Ready))
                    {
                        if (restartComponents.Count > 0)
                        {
                            ShowRestartRequired(restartComponents);
                            return;
                        }

                        setupReady = true;
                        _prerequisiteSummary.Text = "All required components are ready.";
                        _prerequisiteSummary.ForeColor = Theme.Green;
                        await Task.Delay(650, cancellationToken);
                        return;
                    }

                    var prerequisite = _prerequisites
                        .Where(item => item.State == CheckState.Missing && item.CanInstall && !attempted.Contains(item.Id))
                        .OrderBy(item => SetupPriority(item.Id))
                        .FirstOrDefault();
                    if (prerequisite is null)
                    {
                        if (restartComponents.Count > 0)
                        {
                            ShowRestartRequired(restartComponents);
                            return;
                        }

                        _setupFailed = true;
                        _prerequisiteSummary.Text = "Automatic setup could not prepare every required component. Review the status list, then retry.";
                        _prerequisiteSummary.ForeColor = Theme.Red;
                        return;
                    }

                    attempted.Add(prerequisite.Id);
                    var installing = prerequisite with { State = CheckState.Installing, Detail = "Preparing automatic installation…" };
                    ApplyPrerequisiteStatus(installing);
                    _prerequisiteSummary.Text = $"Preparing {prerequisite.Name}…";
                    _prerequisiteSummary.ForeColor = Theme.Blue500;
                    var installProgress = new Progress<WorkflowProgress>(update =>
                    {
                        if (_statusCards.TryGetValue(prerequisite.Id, out var card) && card.Check.State == CheckState.Installing)
                            ApplyPrerequisiteStatus(installing with { Detail = update.Detail });
                    });

                    PrerequisiteCheck updated;
                    try
                    {
                        updated = await _workflow.InstallPrerequisiteAsync(prerequisite, installProgress, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception error)
                    {
                        _setupFailed = true;
                        ApplyPrerequisiteStatus(prerequisite with
                        {
                            State = CheckState.Failed,
                            Detail = SetupFailureDetail(error),
                        });
                        _prerequisiteSummary.Text = $"{prerequisite.Name} could not be prepared automatically.";
                        _prerequisiteSummary.ForeColor = Theme.Red;
                        return;
                    }

                    ApplyPrerequisiteStatus(updated);
                    if (updated.RestartRequired || updated.State == CheckState.RestartRequired)
                    {
                        restartComponents.Add(updated.Id);
                        ShowRestartRequired(restartComponents);
                        return;
                    }
                    if (updated.State is not (CheckState.Ready or CheckState.RestartRequired))
                    {
                        _setupFailed = true;
                        ApplyPrerequisiteStatus(updated with
                        {
                            State = CheckState.Failed,
                            Detail = string.IsNullOrWhiteSpace(updated.Detail)
                                ? "The component was not ready after automatic installation."
                                : updated.Detail,
                        });
                        _prerequisiteSummary.Text = $"{updated.Name} was not ready after automatic installation.";
                        _prerequisiteSummary.ForeColor = Theme.Red;
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _setupCanceled = true;
                MarkActiveCardsCanceled();
                throw;
            }
            catch (Exception error)
            {
                _setupFailed = true;
                MarkCheckingCardsStopped(error);
                _prerequisiteSummary.Text = $"Automatic readiness setup stopped: {SetupFailureDetail(error)}";
                _prerequisiteSummary.ForeColor = Theme.Red;
            }
        }, "Automatic readiness setup could not be completed");
        _preparingSystem = false;
        if (setupReady && !_setupRestartRequired && !_setupCanceled && !_setupFailed)
        {
            ShowPage(2);
            await RestoreSavedSignInAsync();
        }
        else if (_setupCanceled)
        {
            _prerequisiteSummary.Text = "Setup was canceled safely. Choose Retry setup when you are ready.";
            _prerequisiteSummary.ForeColor = Theme.Amber;
        }
        UpdateNavigation();
    }

    private void SeedCheckingPrerequisites()
    {
        _prerequisites = CreateCheckingPrerequisites();
        PopulatePrerequisites(_prerequisites);
        _prerequisiteSummary.Text = "Checking this computer…";
        _prerequisiteSummary.ForeColor = Theme.Blue500;
    }

    internal static IReadOnlyList<PrerequisiteCheck> CreateCheckingPrerequisites()
    {
        return
        [
            new("windows", "Supported 64-bit Windows", "Windows 10/11 or Windows Server 2016+ Desktop Experience with x64 support.", CheckState.Checking, "Checking Windows version and architecture…", false, false),
            new("azure-cli", "Microsoft Azure CLI", "Opens Microsoft's sign-in and discovers your subscriptions.", CheckState.Checking, "Checking the Microsoft Azure CLI…", false, false),
            new("dotnet8", ".NET 8 x64 Runtime", "Required by the Microsoft Artifact Signing client library.", CheckState.Checking, "Checking the .NET runtime…", false, false),
            new("vcredist", "Microsoft Visual C++ x64 Runtime", "Native runtime required by Microsoft's signing components.", CheckState.Checking, "Checking the Visual C++ runtime…", false, false),
            new("artifact-tools", "Microsoft Artifact Signing Client Tools", "Microsoft SignTool and the matching x64 Artifact Signing library.", CheckState.Checking, "Checking Microsoft signing tools…", false, false),
            new("artifact-extension", "Azure Artifact Signing extension", "Discovers exact certificate-profile names from Azure.", CheckState.Checking, "Checking the Azure CLI extension…", false, false)
        ];
    }

    private static int SetupPriority(string prerequisiteId) => prerequisiteId switch
    {
        "vcredist" => 0,
        "dotnet8" => 1,
        "azure-cli" => 2,
        "artifact-tools" => 3,
        "artifact-extension" => 4,
        _ => 100,
    };
    private void PopulatePrerequisites(IReadOnlyList<PrerequisiteCheck> checks)
    {
        _prerequisiteList.SuspendLayout();
        _prerequisiteList.AutoScrollPosition = Point.Empty;
        _prerequisiteList.Controls.Clear();
        foreach (var oldCard in _statusCards.Values) oldCard.Dispose();
        _statusCards.Clear();
        var top = 0;
#if NET
        var spacing = Math.Max(10, (int)Math.Round(12 * DeviceDpi / 96.0));
#else
        var spacing = 12; // Mono lacks DeviceDpi: 96 DPI
#endif
        foreach (var check in checks)
        {
            var card = new StatusCard(check)
            {
                Dock = DockStyle.None,
                Left = 0,
                Top = top,
                Width = StatusCardWidth(),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _statusCards[check.Id] = card;
            _prerequisiteList.Controls.Add(card);
            top += card.Height + spacing;
        }
        _prerequisiteList.AutoScrollMinSize = new Size(0, top);
        _prerequisiteList.ResumeLayout(true);
    }

    private void ResizeStatusCards()
    {
        var width = StatusCardWidth();
        foreach (Control card in _prerequisiteList.Controls)
        {
            if (card.Width != width) card.Width = width;
        }
    }

    private int StatusCardWidth() => Math.Max(
        460,
        _prerequisiteList.ClientSize.Width - _prerequisiteList.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);

    private void UpdatePrerequisiteSummary()
    {
        var ready = _prerequisites.Count(p => p.State == CheckState.Ready);
        var attention = _prerequisites.Count(p => p.State is CheckState.Missing or CheckState.Failed);
        _prerequisiteSummary.Text = attention == 0
            ? $"All {ready} required components are ready."
            : _preparingSystem
                ? $"{ready} of {_prerequisites.Count} ready • preparing the remaining components automatically."
                : $"{attention} component{(attention == 1 ? "" : "s")} need attention.";
        _prerequisiteSummary.ForeColor = attention == 0 ? Theme.Green : Theme.Amber;
        UpdateNavigation();
    }

    private void ApplyPrerequisiteStatus(PrerequisiteCheck updated)
    {
        var updatedChecks = _prerequisites.ToList();
        var index = updatedChecks.FindIndex(item => item.Id.Equals(updated.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) updatedChecks[index] = updated;
        else updatedChecks.Add(updated);
        _prerequisites = updatedChecks;

        if (_statusCards.TryGetValue(updated.Id, out var card))
        {
            card.Apply(updated);
            return;
        }
        PopulatePrerequisites(_prerequisites);
    }

#if NET
    private void ShowRestartRequired(IReadOnlySet<string> restartComponents)
#else
    private void ShowRestartRequired(ISet<string> restartComponents)
#endif
    {
        _setupRestartRequired = true;
        _prerequisites = _prerequisites.Select(item => restartComponents.Contains(item.Id)
            ? item with { State = CheckState.RestartRequired, RestartRequired = true, Detail = "Installed successfully • restart Windows to finish setup." }
            : item).ToArray();
        PopulatePrerequisites(_prerequisites);
        _prerequisiteSummary.Text = "Restart Windows to finish setup, then reopen this program. Readiness will resume automatically.";
        _prerequisiteSummary.ForeColor = Theme.Amber;
    }

    private void MarkCheckingCardsStopped(Exception error)
    {
        var detail = "Readiness check stopped: " + SetupFailureDetail(error);
        _prerequisites = _prerequisites.Select(item => item.State == CheckState.Checking
            ? item with { State = CheckState.Failed, Detail = detail }
            : item).ToArray();
        PopulatePrerequisites(_prerequisites);
    }

    private void MarkActiveCardsCanceled()
    {
        _prerequisites = _prerequisites.Select(item => item.State is CheckState.Checking or CheckState.Installing
            ? item with { State = CheckState.Pending, Detail = "Setup canceled before this component was ready." }
            : item).ToArray();
        PopulatePrerequisites(_prerequisites);
    }

    private static string SetupFailureDetail(Exception error)
    {
        var text = error.Message.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        while (text.Contains("  ", StringComparison.Ordinal)) text = text.Replace("  ", " ", StringComparison.Ordinal);
        return text.Length <= 260 ? text : text[..257] + "...";
    }

    private async Task RestoreSavedSignInAsync()
    {
        if (_busy || _identity is not null) return;
        AzureIdentity? restoredIdentity = null;
        await RunBusyAsync(async cancellationToken =>
        {
            var scope = new SignInRestoreScope { owner = this };
            await scope.RestoreAsync(cancellationToken);
            restoredIdentity = scope.restoredIdentity;
        }, "Saved Microsoft sign-in could not be checked");
        if (restoredIdentity is null)
        {
            ClearAzureAccountState();
            _signInButton.Text = "Sign in with Microsoft";
            UpdateNavigation();
            _footerStatus.Text = "No saved Microsoft session was found. Sign in once to continue.";
            return;
        }
        BindIdentity(restoredIdentity);
        _footerStatus.Text = "Saved Microsoft sign-in restored.";
        ShowPage(3);
        await DiscoverAzureAsync();
    }

    private async Task SignInAsync()
    {
        if (_busy) return;
        var signInCompleted = false;
        _signInInProgress = true;
        UpdateNavigation();
        try
        {
            await RunBusyAsync(async cancellationToken =>
            {
                var scope = new SignInScope { owner = this };
                await scope.SignInAsync(cancellationToken);
                signInCompleted = scope.signInCompleted;
            }, "Microsoft sign-in could not be completed");
        }
        finally
        {
            _signInInProgress = false;
            UpdateNavigation();
        }
        if (signInCompleted)
        {
            ShowPage(3);
            await DiscoverAzureAsync();
        }
        else
        {
            _signInButton.Text = _identity is null ? "Sign in with Microsoft" : "Use another account / directory";
            if (_identity is null)
                _identityPanel.Visible = false;
            else
                BindIdentity(_identity);
            UpdateNavigation();
        }
    }

    private async Task LogOutMicrosoftAsync()
    {
        if (_busy || _identity is null) return;
        var loggedOut = false;
        await RunBusyAsync(async ct =>
        {
            _identityPanel.Visible = true;
            var loggingOutBack = Color.FromArgb(255, 248, 230);
            _identityPanel.BackColor = loggingOutBack;
            _identityDetails.BackColor = _identityPanel.BackColor;
            _identityName.ForeColor = Theme.Amber;
            _identityName.Text = "Signing out of this program";
            _identityDetails.Text = "The program is deleting its protected Azure CLI sign-in cache. " +
                "Your browser account and normal Azure CLI profile are not changed.";
            await _workflow.SignOutAsync(false, ct);
            loggedOut = true;
        }, "This program could not sign out");
        if (!loggedOut)
        {
            BindIdentity(_identity);
            return;
        }
        ClearAzureAccountState();
        _signInButton.Text = "Sign in with Microsoft";
        if (_pageIndex != 2) ShowPage(2);
        else UpdateNavigation();
        _footerStatus.Text = "Signed out of this program. The Azure directory is remembered so the next sign-in can open directly for the correct tenant.";
    }

    private void BindIdentity(AzureIdentity identity)
    {
        _identity = identity;
        _azureResources = null;
        _discoveredSubscriptionId = null;
        _profileBox.DataSource = null;
        _accountBox.DataSource = null;
        _subscriptionBox.DataSource = null;
        _identityName.Text = $"✓  Signed in as {identity.DisplayName}";
        _identityDetails.Text = $"{identity.AccountName}  •  Tenant {identity.TenantId}";
        _connectedAccountName.Text = identity.DisplayName;
        _connectedAccountDetail.Text = identity.AccountName;
        _identityPanel.Visible = true;
        _identityPanel.BackColor = Theme.GreenSoft;
        _identityDetails.BackColor = Theme.GreenSoft;
        _identityName.ForeColor = Theme.Green;
        _signInButton.Text = "Use another account / directory";
        UpdateNavigation();
    }

    private void ClearAzureAccountState()
    {
        _identity = null;
        _azureResources = null;
        _discoveredSubscriptionId = null;
        _profileBox.DataSource = null;
        _accountBox.DataSource = null;
        _subscriptionBox.DataSource = null;
        _endpointValue.Text = "Select a signing account";
        _identityName.Text = string.Empty;
        _identityDetails.Text = string.Empty;
        _connectedAccountName.Text = string.Empty;
        _connectedAccountDetail.Text = string.Empty;
        _identityPanel.Visible = false;
        _connectedAccountPanel.Visible = false;
    }

    private void RestoreForegroundAfterBrowserSignIn()
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        BringToFront();
        Activate();
        var wasTopMost = TopMost;
        TopMost = true;
        TopMost = wasTopMost;
        Focus();
    }

    private async Task DiscoverAzureAsync(string? subscriptionId = null)
    {
        if (_identity is null) return;
        var discoveryCompleted = false;
        await RunBusyAsync(async cancellationToken =>
        {
            var scope = new DiscoveryScope { owner = this, subscriptionId = subscriptionId };
            await scope.DiscoverAsync(cancellationToken);
            discoveryCompleted = scope.discoveryCompleted;
        }, "Azure signing resources could not be discovered");
        if (discoveryCompleted && string.IsNullOrWhiteSpace(subscriptionId) &&
            _subscriptionBox.SelectedItem is AzureSubscription selectedSubscription)
            await DiscoverAzureAsync(selectedSubscription.Id);
    }

    private async Task SubscriptionChangedAsync()
    {
        if (_busy || _identity is null || _subscriptionBox.SelectedItem is not AzureSubscription selectedSubscription) return;
        if (!selectedSubscription.Id.Equals(_discoveredSubscriptionId, StringComparison.OrdinalIgnoreCase))
        {
            _accountBox.DataSource = null;
            _profileBox.DataSource = null;
            _endpointValue.Text = "Discovering this subscription…";
            await DiscoverAzureAsync(selectedSubscription.Id);
            return;
        }
        RefreshAzureSelections();
    }

    private void RefreshAzureSelections()
    {
        if (_azureResources is null || _subscriptionBox.SelectedItem is not AzureSubscription subscription)
        {
            _accountBox.DataSource = null;
            return;
        }

        var accounts = _azureResources.Accounts
            .Where(account => account.ResourceId.StartsWith("/subscriptions/" + subscription.Id + "/", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (accounts.Count == 0 && _azureResources.Subscriptions.Count == 1)
            accounts = _azureResources.Accounts.ToList();

        _accountBox.DataSource = accounts;
        _accountBox.DisplayMember = nameof(SigningAccount.Name);
        RefreshProfileSelections();
    }

    private void RefreshProfileSelections()
    {
        if (_azureResources is null || _accountBox.SelectedItem is not SigningAccount account)
        {
            _profileBox.DataSource = null;
            _endpointValue.Text = "Select a signing account";
            UpdateNavigation();
            return;
        }

        _endpointValue.Text = account.Endpoint;
        var profiles = _azureResources.Profiles
            .Where(profile => profile.ResourceId.StartsWith(account.ResourceId + "/", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (profiles.Count == 0 && _azureResources.Accounts.Count == 1)
            profiles = _azureResources.Profiles.ToList();

        _profileBox.DataSource = profiles;
        _profileBox.DisplayMember = nameof(CertificateProfile.Name);
        UpdateNavigation();
    }

    private void ProfileSelectionChanged()
    {
        if (_profileBox.SelectedItem is CertificateProfile profile)
        {
            var detail = string.IsNullOrWhiteSpace(profile.Subject) ? string.Empty : $"  •  {profile.Subject}";
            _azureHint.Text = WithCertificateEmailNotice($"Certificate profile: {profile.Name}  •  {profile.Status}{detail}");
        }
        UpdateNavigation();
    }

}
