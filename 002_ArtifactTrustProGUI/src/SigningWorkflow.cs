using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CynoVan.AzureSigningProgram;

/// <summary>
/// The Windows side of the wizard: readiness checks and offline installs, Microsoft sign-in through
/// the Azure CLI (a session kept only for this product), Azure discovery, signing with SignTool and the
/// Artifact Signing client library, verification and the PDF report. Every child program runs through
/// <see cref="ProcessRunner"/>.
/// </summary>
internal sealed class SigningWorkflow : ISigningWorkflow
{
    // The offline payloads that install each check of MainForm.CreateCheckingPrerequisites, in install order.
    private static readonly Dictionary<string, string[]> PayloadsByPrerequisite = new()
    {
        ["windows"] = [],
        ["azure-cli"] = ["azure-cli"],
        ["dotnet8"] = ["dotnet8"],
        ["vcredist"] = ["vcredist"],
        ["artifact-tools"] = ["windows-sdk", "artifact-tools"],
        ["artifact-extension"] = ["artifact-extension"]
    };

    private const string EndpointDomain = ".codesigning.azure.net";
    private readonly bool _startupProbe;

    public SigningWorkflow(bool startupProbe)
    {
        _startupProbe = startupProbe;
    }

    internal static string ProductDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynoVan", "ArtifactTrustPro");

    /// <summary>AZURE_CONFIG_DIR: the product's own Azure CLI session.</summary>
    internal static string SessionDirectory => Path.Combine(ProductDataDirectory, "AzureCli");

    internal static string RememberedDirectoryFile => Path.Combine(ProductDataDirectory, "remembered-directory.txt");

    private static string ExtensionDirectory => Path.Combine(ProductDataDirectory, "AzureCliExtensions");

    private static string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    private static string System32Directory => Path.Combine(WindowsDirectory, "System32");

    private static string DataLibraryPath => Path.GetFullPath(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Microsoft", "ArtifactSigningClientTools", "bin", "x64", "Azure.CodeSigning.Dlib.dll"));

    public static string GetValidatedWindowsTemporaryRoot()
    {
        string root = Path.GetFullPath(Path.Combine(WindowsDirectory, "Temp"));
        Directory.CreateDirectory(root);
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
        {
            throw new WorkflowException("The Windows temporary folder is redirected (reparse point) and cannot be trusted.", root);
        }
        return root;
    }

    public static void RunDeterministicSelfTests()
    {
        static void Require(bool condition, string what)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Signing workflow self-test failed: " + what);
            }
        }

        Require(MainForm.CreateCheckingPrerequisites().All(item => PayloadsByPrerequisite.ContainsKey(item.Id)), "every prerequisite has its payloads");
        Require(PayloadsByPrerequisite.Values.SelectMany(payloads => payloads).OrderBy(id => id, StringComparer.Ordinal)
            .SequenceEqual(OfflinePrerequisites.RequiredPackageIds.OrderBy(id => id, StringComparer.Ordinal)), "every payload installs exactly one prerequisite");
        Require(ClassifyInstallerExit(0) == CheckState.Ready &&
            ClassifyInstallerExit(3010) == CheckState.RestartRequired &&
            ClassifyInstallerExit(1641) == CheckState.RestartRequired &&
            ClassifyInstallerExit(1603) == CheckState.Failed, "installer exit codes");
        Require(EndpointRegion("https://eus.codesigning.azure.net/") == "eus" &&
            EndpointRegion("https://WUS2.codesigning.azure.net") == "wus2" &&
            EndpointRegion("http://eus.codesigning.azure.net/") is null &&
            EndpointRegion("https://eus.codesigning.azure.net.example.com/") is null &&
            EndpointRegion("https://a.b.codesigning.azure.net/") is null, "endpoint region rule");
        SigningMetadata metadata = new("https://eus.codesigning.azure.net/", "account", "profile", Guid.Empty.ToString());
        string json = JsonSerializer.Serialize(metadata);
        Require(JsonSerializer.Deserialize<SigningMetadata>(json) == metadata &&
            json.Contains("\"CodeSigningAccountName\":\"account\"", StringComparison.Ordinal), "metadata JSON round trip");
        Require(ParseSignToolTimestamp("The signature is timestamped: Mon Jan 06 10:21:33 2025") is not null, "SignTool timestamp");
    }

    public async Task<IReadOnlyList<PrerequisiteCheck>> CheckPrerequisitesAsync(CancellationToken cancellationToken)
    {
        List<PrerequisiteCheck> checks = new();
        foreach (var item in MainForm.CreateCheckingPrerequisites())
        {
            checks.Add(await CheckAsync(item, cancellationToken));
        }
        return checks;
    }

    public async Task<PrerequisiteCheck> InstallPrerequisiteAsync(
        PrerequisiteCheck prerequisite,
        IProgress<WorkflowProgress> progress,
        CancellationToken cancellationToken)
    {
        EnsureNotProbe("install components");
        if (!PayloadsByPrerequisite.TryGetValue(prerequisite.Id, out string[]? payloads) || payloads.Length == 0)
        {
            throw new WorkflowException(prerequisite.Name + " cannot be installed automatically.", prerequisite.Id);
        }

        bool restartRequired = false;
        string folder = CreateWorkFolder("Setup");
        try
        {
            for (int index = 0; index < payloads.Length; index++)
            {
                string packageId = payloads[index];
                string part = payloads.Length > 1 ? $" (part {index + 1} of {payloads.Length})" : "";
                progress.Report(new WorkflowProgress(5, "Preparing " + prerequisite.Name, "Verifying the bundled installer" + part + "…"));
                using ExtractedOfflinePackage package = await OfflinePrerequisites.ExtractAsync(
                    packageId, Path.Combine(folder, packageId), progress, cancellationToken);
                progress.Report(new WorkflowProgress(50, "Installing " + prerequisite.Name, "Installing silently" + part + "…", IsImportant: true));
                int exitCode = await RunInstallerAsync(packageId, package.EntryPoint, cancellationToken);
                switch (ClassifyInstallerExit(exitCode))
                {
                    case CheckState.RestartRequired:
                        restartRequired = true;
                        break;
                    case CheckState.Failed:
                        throw new WorkflowException(
                            $"The {prerequisite.Name} installer stopped with exit code {exitCode}.", $"{packageId}: exit code {exitCode}");
                }
            }
        }
        finally
        {
            DeleteWorkFolder(folder);
        }

        progress.Report(new WorkflowProgress(90, "Checking " + prerequisite.Name, "Confirming the installation…"));
        PrerequisiteCheck check = await CheckAsync(prerequisite, cancellationToken);
        return restartRequired
            ? check with { State = CheckState.RestartRequired, RestartRequired = true, Detail = "Installed • restart Windows to finish setup." }
            : check;
    }

    public async Task<AzureIdentity> TryRestoreSignInAsync(IProgress<WorkflowProgress> progress, CancellationToken cancellationToken)
    {
        EnsureNotProbe("restore a Microsoft sign-in");
        if (!File.Exists(Path.Combine(SessionDirectory, "azureProfile.json")))
        {
            return null!; // No saved session.
        }
        progress.Report(new WorkflowProgress(20, "Checking saved Microsoft sign-in", "Restoring this program's saved Azure CLI session…"));
        return (await ReadIdentityAsync(cancellationToken))!;
    }

    public async Task<AzureIdentity> SignInAsync(IProgress<WorkflowProgress> progress, CancellationToken cancellationToken)
    {
        EnsureNotProbe("sign in");
        string? tenant = File.Exists(RememberedDirectoryFile) ? File.ReadAllText(RememberedDirectoryFile).Trim() : null;
        if (!Guid.TryParse(tenant, out _))
        {
            tenant = null;
        }
        progress.Report(new WorkflowProgress(10, "Opening Microsoft sign-in",
            "Your browser opens Microsoft's sign-in page" + (tenant is null ? "…" : $" for directory {tenant}…")));
        List<string> arguments = ["login"];
        if (tenant is not null)
        {
            arguments.AddRange(["--tenant", tenant]);
        }
        arguments.AddRange(["-o", "json"]);
        ProcessResult result = await RunAzAsync(arguments, cancellationToken, line =>
        {
            if (line[0] is not ('[' or ']' or '{' or '}' or '"'))
            {
                progress.Report(new WorkflowProgress(40, "Waiting for Microsoft sign-in", line));
            }
        });
        if (result.ExitCode != 0)
        {
            if (tenant is not null)
            {
                File.Delete(RememberedDirectoryFile); // The next sign-in may then choose any directory.
            }
            throw new WorkflowException("Microsoft sign-in did not complete.", result.CombinedOutput);
        }

        progress.Report(new WorkflowProgress(80, "Microsoft sign-in", "Reading the signed-in account…"));
        AzureIdentity identity = await ReadIdentityAsync(cancellationToken)
            ?? throw new WorkflowException("Microsoft sign-in finished, but the Azure CLI reports no signed-in account.");
        Directory.CreateDirectory(ProductDataDirectory);
        File.WriteAllText(RememberedDirectoryFile, identity.TenantId, new UTF8Encoding(false));
        return identity;
    }

    public async Task SignOutAsync(bool forgetRememberedDirectory, CancellationToken cancellationToken)
    {
        EnsureNotProbe("sign out");
        if (FindAzureCli() is not null && Directory.Exists(SessionDirectory))
        {
            try
            {
                await RunAzAsync(["logout"], cancellationToken);
            }
            catch (WorkflowException)
            {
                // Best effort: deleting the session folder below is what signs this program out.
            }
        }
        if (forgetRememberedDirectory)
        {
            AppSessionCleanup.RemoveAllProductSignInState();
        }
        else
        {
            AppSessionCleanup.RemoveSavedSession();
        }
    }

    public async Task<AzureDiscoveryResult> DiscoverAzureResourcesAsync(
        AzureIdentity identity,
        string subscriptionId,
        IProgress<WorkflowProgress> progress,
        CancellationToken cancellationToken)
    {
        progress.Report(new WorkflowProgress(10, "Discovering Azure resources", "Reading your Azure subscriptions…"));
        JsonElement list = await RunAzJsonAsync("Your Azure subscriptions could not be read.", cancellationToken, "account", "list", "-o", "json");
        List<AzureSubscription> subscriptions = list.EnumerateArray()
            .Where(item => Text(item, "tenantId") is var tenant &&
                (tenant.Length == 0 || tenant.Equals(identity.TenantId, StringComparison.OrdinalIgnoreCase)) &&
                Text(item, "state") is "" or "Enabled")
            .Select(item => new AzureSubscription(Text(item, "id"), Text(item, "name"), Text(item, "tenantId")))
            .ToList();

        List<AzureSubscription> targets = string.IsNullOrWhiteSpace(subscriptionId)
            ? subscriptions
            : [subscriptions.FirstOrDefault(item => item.Id.Equals(subscriptionId, StringComparison.OrdinalIgnoreCase))
                ?? new AzureSubscription(subscriptionId, subscriptionId, identity.TenantId)];
        List<SigningAccount> accounts = new();
        List<CertificateProfile> profiles = new();
        for (int index = 0; index < targets.Count; index++)
        {
            AzureSubscription subscription = targets[index];
            progress.Report(new WorkflowProgress(20 + 75 * index / targets.Count, "Discovering Azure resources",
                $"Looking for Artifact Signing accounts in {subscription.Name}…"));
            JsonElement resources = await RunAzJsonAsync($"Artifact Signing accounts in {subscription.Name} could not be listed.",
                cancellationToken, "resource", "list", "--resource-type", "Microsoft.CodeSigning/codeSigningAccounts",
                "--subscription", subscription.Id, "-o", "json");
            var found = await Task.WhenAll(resources.EnumerateArray()
                .Select(resource => ReadAccountAsync(resource, subscription.Id, cancellationToken)));
            foreach (var (account, accountProfiles) in found)
            {
                accounts.Add(account);
                profiles.AddRange(accountProfiles);
            }
        }
        progress.Report(new WorkflowProgress(100, "Discovering Azure resources",
            $"Found {subscriptions.Count} subscriptions, {accounts.Count} signing accounts and {profiles.Count} certificate profiles."));
        return new AzureDiscoveryResult(subscriptions, accounts, profiles);
    }

    public static async Task<AuthenticodeDetails> ReadAuthenticodeAsync(string path, CancellationToken cancellationToken)
    {
        string powerShell = Path.GetFullPath(Path.Combine(System32Directory, "WindowsPowerShell", "v1.0", "powershell.exe"));
        if (!File.Exists(powerShell))
        {
            throw new WorkflowException("Windows PowerShell was not found at its system path.", powerShell);
        }
        // Single quotes only: the script travels as one command-line argument.
        const string script =
            "$ErrorActionPreference='Stop';" +
            "try{[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false)}catch{};" +
            "$d={param($c) if($c){([DateTimeOffset]$c).ToString('o')}else{''}};" +
            "Get-AuthenticodeSignature -LiteralPath $env:ZENRITRO_AUTHENTICODE_PATH|Select-Object " +
            "@{n='Status';e={[string]$_.Status}},@{n='StatusMessage';e={[string]$_.StatusMessage}}," +
            "@{n='Publisher';e={[string]$_.SignerCertificate.Subject}},@{n='Issuer';e={[string]$_.SignerCertificate.Issuer}}," +
            "@{n='Thumbprint';e={[string]$_.SignerCertificate.Thumbprint}},@{n='SerialNumber';e={[string]$_.SignerCertificate.SerialNumber}}," +
            "@{n='NotBefore';e={&$d $_.SignerCertificate.NotBefore}},@{n='NotAfter';e={&$d $_.SignerCertificate.NotAfter}}," +
            "@{n='TimestampAuthority';e={[string]$_.TimeStamperCertificate.Subject}},@{n='TimestampIssuer';e={[string]$_.TimeStamperCertificate.Issuer}}," +
            "@{n='TimestampThumbprint';e={[string]$_.TimeStamperCertificate.Thumbprint}},@{n='TimestampSerialNumber';e={[string]$_.TimeStamperCertificate.SerialNumber}}," +
            "@{n='TimestampNotBefore';e={&$d $_.TimeStamperCertificate.NotBefore}},@{n='TimestampNotAfter';e={&$d $_.TimeStamperCertificate.NotAfter}}" +
            "|ConvertTo-Json -Compress";
        ProcessResult result = await ProcessRunner.RunHiddenAsync(
            powerShell,
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script],
            cancellationToken,
            new Dictionary<string, string> { ["ZENRITRO_AUTHENTICODE_PATH"] = Path.GetFullPath(path) });
        string output = result.StandardOutput;
        int start = output.IndexOf('{');
        int end = output.LastIndexOf('}');
        if (result.ExitCode != 0 || start < 0 || end < start)
        {
            throw new WorkflowException("Windows could not read the file's Authenticode signature.", result.CombinedOutput);
        }
        JsonElement json = ParseJson(output.Substring(start, end - start + 1), "Windows returned an unreadable Authenticode answer.");
        string status = Text(json, "Status");
        if (status.Length == 0)
        {
            throw new WorkflowException("Windows returned no Authenticode status.", output);
        }
        return new AuthenticodeDetails(
            status, Text(json, "StatusMessage"), Text(json, "Publisher"), Text(json, "Issuer"),
            Text(json, "Thumbprint"), Text(json, "SerialNumber"),
            ParseDate(Text(json, "NotBefore")), ParseDate(Text(json, "NotAfter")),
            Text(json, "TimestampAuthority"), Text(json, "TimestampIssuer"),
            Text(json, "TimestampThumbprint"), Text(json, "TimestampSerialNumber"),
            ParseDate(Text(json, "TimestampNotBefore")), ParseDate(Text(json, "TimestampNotAfter")));
    }

    public async Task<SigningResult> SignAsync(
        SigningRequest request,
        IProgress<WorkflowProgress> progress,
        CancellationToken cancellationToken)
    {
        EnsureNotProbe("sign files");
        string path = Path.GetFullPath(request.FilePath);
        string name = Path.GetFileName(path);
        if (!File.Exists(path))
        {
            throw new WorkflowException("The selected file no longer exists.", path);
        }
        if (EndpointRegion(request.Account.Endpoint) is null)
        {
            throw new WorkflowException(
                "The signing account endpoint is not an Azure Artifact Signing endpoint (https://<region>.codesigning.azure.net/).",
                request.Account.Endpoint);
        }
        string signTool = FindSignTool()
            ?? throw new WorkflowException("Microsoft SignTool is not installed. Return to System readiness to install it.");
        string dataLibrary = DataLibraryPath;
        if (!File.Exists(dataLibrary))
        {
            throw new WorkflowException("The Artifact Signing client library is not installed. Return to System readiness to install it.", dataLibrary);
        }

        progress.Report(new WorkflowProgress(5, "Checking the file", $"Calculating the SHA-256 of {name}…"));
        string sha256Before = await HashFileAsync(path, cancellationToken);
        progress.Report(new WorkflowProgress(10, "Checking the file", "Confirming the file has no signature yet…"));
        AuthenticodeDetails existing = await ReadAuthenticodeAsync(path, cancellationToken);
        if (!existing.Status.Equals("NotSigned", StringComparison.OrdinalIgnoreCase))
        {
            throw new WorkflowException(
                $"{name} already holds a signature or cannot be signed (Windows reports {existing.Status}). Existing signatures are never appended or replaced.",
                existing.StatusMessage);
        }

        cancellationToken.ThrowIfCancellationRequested();
        string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        string directory = Path.GetDirectoryName(path)!;
        string backupPath = Path.Combine(directory,
            $"{Path.GetFileNameWithoutExtension(path)}.unsigned-backup-{stamp}{Path.GetExtension(path)}");
        progress.Report(new WorkflowProgress(18, "Creating a verified backup", "Saving " + Path.GetFileName(backupPath) + "…"));
        File.Copy(path, backupPath, overwrite: false);
        string backupSha256 = await HashFileAsync(backupPath, cancellationToken);
        if (backupSha256 != sha256Before)
        {
            throw new WorkflowException("The unsigned backup does not match the original file. Nothing was signed.", backupPath);
        }

        string correlationId = Guid.NewGuid().ToString();
        string folder = CreateWorkFolder("Sign");
        DateTimeOffset signedAt;
        ProcessResult verify;
        try
        {
            string metadataPath = Path.Combine(folder, "metadata.json");
            File.WriteAllText(metadataPath, JsonSerializer.Serialize(new SigningMetadata(
                request.Account.Endpoint, request.Account.Name, request.Profile.Name, correlationId)), new UTF8Encoding(false));
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new WorkflowProgress(30, "Signing with Microsoft Azure",
                $"SignTool is signing {name} with certificate profile {request.Profile.Name}…", IsImportant: true));
            string? azureCli = FindAzureCli();
            ProcessResult sign = await ProcessRunner.RunHiddenAsync(
                signTool,
                ["sign", "/v", "/debug", "/fd", "SHA256", "/tr", request.TimestampUrl, "/td", "SHA256",
                    "/dlib", dataLibrary, "/dmdf", metadataPath, "/d", request.Description, path],
                cancellationToken,
                new Dictionary<string, string>
                {
                    ["AZURE_CONFIG_DIR"] = SessionDirectory,
                    // The client library signs in through the Azure CLI it finds on PATH.
                    ["PATH"] = string.Join(Path.PathSeparator.ToString(), new[]
                    {
                        Path.GetDirectoryName(signTool), System32Directory, WindowsDirectory, Path.GetDirectoryName(azureCli)
                    }.Where(item => !string.IsNullOrEmpty(item)).Select(item => Path.GetFullPath(item!)))
                });
            if (sign.ExitCode != 0)
            {
                throw new WorkflowException("Microsoft SignTool could not sign the file. " + ErrorLine(sign), sign.CombinedOutput);
            }
            signedAt = DateTimeOffset.Now;

            progress.Report(new WorkflowProgress(65, "Verifying the signature", "SignTool is verifying the signature and timestamp…"));
            verify = await ProcessRunner.RunHiddenAsync(signTool, ["verify", "/pa", "/tw", "/v", path], cancellationToken);
            if (verify.ExitCode != 0)
            {
                throw new WorkflowException("The new signature did not verify. " + ErrorLine(verify), verify.CombinedOutput);
            }
        }
        finally
        {
            DeleteWorkFolder(folder);
        }
        DateTimeOffset timestampedAt = ParseSignToolTimestamp(verify.StandardOutput)
            ?? throw new WorkflowException("The new signature carries no timestamp.", verify.CombinedOutput);

        progress.Report(new WorkflowProgress(75, "Verifying the signature", "Windows is checking the Authenticode signature…"));
        AuthenticodeDetails details = await ReadAuthenticodeAsync(path, cancellationToken);
        if (!details.Status.Equals("Valid", StringComparison.OrdinalIgnoreCase))
        {
            throw new WorkflowException($"Windows reports the new signature as {details.Status}.", details.StatusMessage);
        }
        progress.Report(new WorkflowProgress(85, "Recording the result", "Calculating the SHA-256 of the signed file…"));
        string sha256After = await HashFileAsync(path, cancellationToken);
        SigningResult result = new(
            path, new FileInfo(path).Length, sha256Before, sha256After, backupPath, backupSha256, details.Status,
            details.Publisher, details.Issuer, signedAt, timestampedAt, details.TimestampAuthority, "", correlationId);

        if (request.CreatePdfReport)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new WorkflowProgress(92, "Creating the PDF report", "Writing the signing report beside the file…"));
            string reportPath = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(path)}-signing-report-{stamp}.pdf");
            try
            {
                await Task.Run(() => WriteReport(reportPath, request, result, details), cancellationToken);
                result = result with { ReportPath = reportPath };
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                result = result with { ReportError = exception.Message };
            }
        }
        progress.Report(new WorkflowProgress(100, "Signing complete", $"{name} is signed, timestamped and verified.", IsImportant: true));
        return result;
    }

    public Task OpenReportAsync(string reportPath)
    {
        if (!File.Exists(reportPath))
        {
            throw new WorkflowException("The signing report no longer exists.", reportPath);
        }
#if NET
        using Process? process = Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true });
#else
        // Mono cannot hand a document to the desktop through shell execute; on Linux its opener is xdg-open.
        using Process? process = Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open") { ArgumentList = { reportPath } }
            : new ProcessStartInfo(reportPath) { UseShellExecute = true });
#endif
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Nothing is held between calls: every child program ends with its call.
    }

    internal static CheckState ClassifyInstallerExit(int exitCode) => exitCode switch
    {
        0 => CheckState.Ready,
        3010 or 1641 => CheckState.RestartRequired,
        _ => CheckState.Failed
    };

    /// <summary>The region label of an Artifact Signing endpoint (https://&lt;region&gt;.codesigning.azure.net/), else null.</summary>
    internal static string? EndpointRegion(string? endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length > 0 ||
            uri.AbsolutePath != "/" || uri.Query.Length > 0 ||
            !uri.Host.EndsWith(EndpointDomain, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string region = uri.Host.Substring(0, uri.Host.Length - EndpointDomain.Length).ToLowerInvariant();
        return region.Length > 0 && region.All(char.IsLetterOrDigit) ? region : null;
    }

    private async Task<PrerequisiteCheck> CheckAsync(PrerequisiteCheck definition, CancellationToken cancellationToken)
    {
        string id = definition.Id;
        PrerequisiteCheck Result(CheckState state, string detail) => definition with
        {
            State = state,
            Detail = detail,
            CanInstall = PayloadsByPrerequisite[id].Length > 0 && state != CheckState.Ready,
            RestartRequired = false
        };
        const string missing = "Not installed • will be installed from the verified bundled installer.";
        try
        {
            switch (id)
            {
                case "windows":
                {
                    using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    using RegistryKey? key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    string type = key?.GetValue("InstallationType") as string ?? "unknown";
                    string product = key?.GetValue("ProductName") as string ?? "Windows";
                    int.TryParse(key?.GetValue("CurrentBuildNumber") as string, NumberStyles.None, CultureInfo.InvariantCulture, out int build);
                    string found = $"{product} build {build} • {type} • {(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")}";
                    bool supported = Environment.Is64BitOperatingSystem &&
                        (type == "Client" && build >= 10240 || type == "Server" && build >= 14393);
                    return supported
                        ? Result(CheckState.Ready, found)
                        : Result(CheckState.Failed, "Unsupported: " + found + ". 64-bit Windows 10/11 or Windows Server 2016+ with Desktop Experience is required.");
                }
                case "azure-cli":
                {
                    if (FindAzureCli() is null)
                    {
                        return Result(CheckState.Missing, missing);
                    }
                    ProcessResult version = await RunAzAsync(["version", "-o", "json"], cancellationToken);
                    return version.ExitCode == 0
                        ? Result(CheckState.Ready, "Azure CLI " + Text(ParseJson(version.StandardOutput, "az version"), "azure-cli"))
                        : Result(CheckState.Failed, "The Azure CLI is installed but does not start: " + ErrorLine(version));
                }
                case "dotnet8":
                {
                    string shared = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.NETCore.App");
                    string? runtime = Directory.Exists(shared)
                        ? Directory.EnumerateDirectories(shared, "8.*").Select(Path.GetFileName).OrderBy(item => Version.TryParse(item, out Version? version) ? version : null).LastOrDefault()
                        : null;
                    return runtime is null ? Result(CheckState.Missing, missing) : Result(CheckState.Ready, ".NET runtime " + runtime);
                }
                case "vcredist":
                {
                    using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    using RegistryKey? key = machine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64");
                    return key?.GetValue("Installed") is int installed && installed == 1
                        ? Result(CheckState.Ready, "Visual C++ 2015–2022 x64 runtime " + (key.GetValue("Version") as string ?? "installed"))
                        : Result(CheckState.Missing, missing);
                }
                case "artifact-tools":
                {
                    string? signTool = FindSignTool();
                    bool library = File.Exists(DataLibraryPath);
                    return signTool is not null && library
                        ? Result(CheckState.Ready, "SignTool " + Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(signTool))) + " and the x64 Artifact Signing library")
                        : Result(CheckState.Missing, (signTool is null ? "SignTool" : "The Artifact Signing library") + " is not installed • will be installed from the verified bundled installers.");
                }
                default: // "artifact-extension"
                {
                    if (FindAzureCli() is null)
                    {
                        return Result(CheckState.Missing, "Installs after the Microsoft Azure CLI.");
                    }
                    ProcessResult extension = await RunAzAsync(
                        ["extension", "show", "--name", "artifact-signing", "-o", "json"], cancellationToken);
                    return extension.ExitCode == 0
                        ? Result(CheckState.Ready, "artifact-signing " + Text(ParseJson(extension.StandardOutput, "az extension show"), "version"))
                        : Result(CheckState.Missing, missing);
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Result(CheckState.Failed, "The check could not run: " + exception.Message) with { CanInstall = false };
        }
    }

    private static async Task<int> RunInstallerAsync(string packageId, string entryPoint, CancellationToken cancellationToken)
    {
        switch (packageId)
        {
            case "artifact-extension":
                return (await RunAzAsync(["extension", "add", "--source", entryPoint, "--yes"], cancellationToken)).ExitCode;
            case "windows-sdk":
                return await ProcessRunner.RunInstallerAsync(
                    entryPoint, ["/features", "OptionId.SigningTools", "/q", "/norestart"], cancellationToken);
            case "dotnet8":
            case "vcredist":
                return await ProcessRunner.RunInstallerAsync(entryPoint, ["/install", "/quiet", "/norestart"], cancellationToken);
            default:
                string msiexec = Path.GetFullPath(Path.Combine(System32Directory, "msiexec.exe"));
                return await ProcessRunner.RunInstallerAsync(msiexec, ["/i", entryPoint, "/qn", "/norestart"], cancellationToken);
        }
    }

    private static async Task<AzureIdentity?> ReadIdentityAsync(CancellationToken cancellationToken)
    {
        ProcessResult account = await RunAzAsync(["account", "show", "-o", "json"], cancellationToken);
        if (account.ExitCode != 0)
        {
            return null;
        }
        JsonElement json = ParseJson(account.StandardOutput, "The Azure CLI returned an unreadable account.");
        string accountName = json.TryGetProperty("user", out JsonElement user) ? Text(user, "name") : "";
        string displayName = accountName;
        ProcessResult signedInUser = await RunAzAsync(["ad", "signed-in-user", "show", "-o", "json"], cancellationToken);
        if (signedInUser.ExitCode == 0 &&
            Text(ParseJson(signedInUser.StandardOutput, "The Azure CLI returned an unreadable user."), "displayName") is { Length: > 0 } name)
        {
            displayName = name;
        }
        return new AzureIdentity(displayName, accountName, Text(json, "tenantId"));
    }

    private static async Task<(SigningAccount Account, CertificateProfile[] Profiles)> ReadAccountAsync(
        JsonElement resource, string subscriptionId, CancellationToken cancellationToken)
    {
        string id = Text(resource, "id");
        string name = Text(resource, "name");
        string resourceGroup = Text(resource, "resourceGroup");
        JsonElement details = await RunAzJsonAsync($"The signing account {name} could not be read.",
            cancellationToken, "resource", "show", "--ids", id, "-o", "json");
        SigningAccount account = new(name, resourceGroup, Text(resource, "location"), Text(details, "accountUri"), id);
        JsonElement list = await RunAzJsonAsync($"The certificate profiles of {name} could not be listed.",
            cancellationToken, "artifact-signing", "certificate-profile", "list", "--account-name", name,
            "--resource-group", resourceGroup, "--subscription", subscriptionId, "-o", "json");
        CertificateProfile[] profiles = list.EnumerateArray().Select(item =>
        {
            string profileName = Text(item, "name");
            string profileId = Text(item, "id");
            if (!profileId.StartsWith(id + "/", StringComparison.OrdinalIgnoreCase))
            {
                profileId = id + "/certificateProfiles/" + profileName;
            }
            string subject = item.TryGetProperty("certificates", out JsonElement certificates) &&
                certificates.ValueKind == JsonValueKind.Array && certificates.GetArrayLength() > 0
                    ? Text(certificates[0], "subjectName")
                    : "";
            string type = Text(item, "profileType");
            return new CertificateProfile(profileName, Text(item, "status"), subject, profileId, type.Length > 0 ? type : "PublicTrust");
        }).ToArray();
        return (account, profiles);
    }

    private static async Task<ProcessResult> RunAzAsync(
        IEnumerable<string> arguments, CancellationToken cancellationToken, Action<string>? onLine = null)
    {
        string azureCli = FindAzureCli()
            ?? throw new WorkflowException("The Microsoft Azure CLI is not installed. Return to System readiness to install it.");
        return await ProcessRunner.RunStreamingHiddenAsync(
            azureCli, arguments, cancellationToken, onLine ?? (_ => { }),
            new Dictionary<string, string>
            {
                ["AZURE_CONFIG_DIR"] = SessionDirectory,
                ["AZURE_EXTENSION_DIR"] = ExtensionDirectory
            });
    }

    private static async Task<JsonElement> RunAzJsonAsync(
        string failure, CancellationToken cancellationToken, params string[] arguments)
    {
        ProcessResult result = await RunAzAsync(arguments, cancellationToken);
        if (result.ExitCode != 0)
        {
            throw new WorkflowException(failure, result.CombinedOutput);
        }
        return ParseJson(result.StandardOutput, failure);
    }

    private static JsonElement ParseJson(string text, string failure)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new WorkflowException(failure, "The answer was not valid JSON: " + exception.Message, exception);
        }
    }

    /// <summary>A string property of a JSON object, or of its ARM "properties" object; "" when absent.</summary>
    private static string Text(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return "";
        }
        if (element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString() ?? "";
        }
        return element.TryGetProperty("properties", out JsonElement properties) ? Text(properties, name) : "";
    }

    private static DateTimeOffset? ParseDate(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset date) ? date : null;

    private static DateTimeOffset? ParseSignToolTimestamp(string output)
    {
        Match match = Regex.Match(output, @"The signature is timestamped:\s*(.+?)\s*$", RegexOptions.Multiline);
        return match.Success && DateTime.TryParseExact(
            match.Groups[1].Value, "ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out DateTime time)
            ? new DateTimeOffset(time)
            : null;
    }

    private static string ErrorLine(ProcessResult result) =>
        result.CombinedOutput.Split('\n').Select(line => line.Trim())
            .LastOrDefault(line => line.StartsWith("SignTool Error", StringComparison.OrdinalIgnoreCase) || line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
        ?? $"Exit code {result.ExitCode}.";

    private static string? FindAzureCli() => new[]
        {
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86
        }
        .Select(folder => Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(folder), "Microsoft SDKs", "Azure", "CLI2", "wbin", "az.cmd")))
        .FirstOrDefault(File.Exists);

    /// <summary>The newest &lt;ProgramFilesX86&gt;/Windows Kits/10/bin/&lt;version&gt;/x64/signtool.exe.</summary>
    private static string? FindSignTool()
    {
        string bin = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Kits", "10", "bin"));
        if (!Directory.Exists(bin))
        {
            return null;
        }
        return Directory.EnumerateDirectories(bin)
            .Select(folder => (Version: Version.TryParse(Path.GetFileName(folder), out Version? version) ? version : null,
                Path: Path.Combine(folder, "x64", "signtool.exe")))
            .Where(item => item.Version is not null && File.Exists(item.Path))
            .OrderByDescending(item => item.Version)
            .Select(item => item.Path)
            .FirstOrDefault();
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    private static string CreateWorkFolder(string purpose)
    {
        string folder = Path.Combine(GetValidatedWindowsTemporaryRoot(), $"ZENRITRO-AzureSigning-{purpose}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static void DeleteWorkFolder(string folder)
    {
        try
        {
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Windows clears its temporary folder; a leftover extraction folder is harmless.
        }
    }

    private void EnsureNotProbe(string action)
    {
        if (_startupProbe)
        {
            throw new WorkflowException($"The startup probe does not {action}; it only runs non-mutating checks.");
        }
    }

    private static void WriteReport(string reportPath, SigningRequest request, SigningResult result, AuthenticodeDetails details)
    {
        static string When(DateTimeOffset? value) =>
            value?.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) ?? "—";
        (string Label, string Value, bool Mono)[] rows =
        [
            ("File", result.FilePath, false),
            ("File size", result.FileSize.ToString("N0", CultureInfo.InvariantCulture) + " bytes", false),
            ("SHA-256 before signing", result.Sha256Before, true),
            ("SHA-256 after signing", result.Sha256After, true),
            ("Unsigned backup", result.BackupPath + " (SHA-256 verified equal to the original)", false),
            ("Signature status", result.SignatureStatus + " • verified by SignTool and Windows Authenticode", false),
            ("Signer", details.Publisher, false),
            ("Issuer", details.Issuer, false),
            ("Certificate thumbprint", details.Thumbprint, true),
            ("Signed at", When(result.SignedAt), false),
            ("Timestamp", When(result.TimestampedAt), false),
            ("Timestamp authority", details.TimestampAuthority, false),
            ("Azure subscription", $"{request.Subscription.Name} ({request.Subscription.Id})", false),
            ("Signing account", request.Account.Name, false),
            ("Endpoint", request.Account.Endpoint, false),
            ("Certificate profile", $"{request.Profile.Name} ({request.Profile.ProfileType})", false),
            ("Correlation ID", result.CorrelationId, true)
        ];

        using SimplePdfDocument pdf = new(595, 842, ReadSeal());
        pdf.FillRectangle(0, 752, 595, 90, 0.04, 0.08, 0.14);
        pdf.DrawImage(40, 766, 62, 62);
        double left = pdf.HasLogo ? 116 : 40;
        pdf.Text(left, 800, "Code signing verification report", 19, true, 1, 1, 1);
        pdf.Text(left, 778, "CynoVan ArtifactTrust Pro GUI • Azure Artifact Signing", 10, false, 0.67, 0.77, 0.91);
        double y = 716;
        foreach ((string label, string value, bool mono) in rows)
        {
            pdf.Text(40, y, label, 8.5, true, 0.34, 0.40, 0.49);
            string text = string.IsNullOrWhiteSpace(value) ? "—" : value;
            for (int offset = 0; offset < text.Length; offset += 66)
            {
                pdf.Text(180, y, text.Substring(offset, Math.Min(66, text.Length - offset)), 8.5, false, 0.09, 0.13, 0.21, mono);
                y -= 12.5;
            }
            y -= 6;
        }
        pdf.Line(40, y, 555, y, 0.86, 0.89, 0.93, 0.8);
        pdf.Text(40, y - 20, "Generated " + When(DateTimeOffset.Now) + ". Keep this report with the signed file and its unsigned backup.",
            8, false, 0.39, 0.45, 0.55);
        using FileStream output = new(reportPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        output.Write(pdf.Build());
    }

    private static byte[]? ReadSeal()
    {
        var assembly = typeof(SigningWorkflow).Assembly;
        string? resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(item => item.EndsWith("signing-seal.png", StringComparison.OrdinalIgnoreCase));
        using Stream? stream = resource is null ? null : assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            return null;
        }
        using MemoryStream copy = new();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>The Artifact Signing client library's metadata file (/dmdf).</summary>
    private sealed record SigningMetadata(
        string Endpoint, string CodeSigningAccountName, string CertificateProfileName, string CorrelationId);
}
