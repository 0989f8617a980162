/*
 * Gates the program behind a versioned privacy agreement whose acceptance is stored per Windows
 * account under HKEY_CURRENT_USER. EnsureAccepted skips the dialog only when the stored version
 * exactly equals AgreementVersion; otherwise it shows PrivacyAgreementForm modally and treats an
 * OK result as acceptance. TryRecordAcceptance writes the version, the account and the UTC time,
 * then reads them back to confirm they were stored. RunDeterministicSelfTests checks the structure
 * of the agreement text, and RunUiLayoutProbe opens both form modes invisibly to validate their
 * layout.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CynoVan.AzureSigningProgram;

internal static class PrivacyAgreement
{
    /// <summary>
    /// Changing this value makes every earlier acceptance stale, because IsCurrentVersionAccepted
    /// needs an exact ordinal match, so the dialog appears again; the self-test also requires the
    /// body text to contain this string.
    /// </summary>
    internal const string AgreementVersion = "2026.10.10.1";
    private const string RegistryKeyPath = @"Software\CynoVan\ArtifactTrustPro";
    private const string VersionValueName = "PrivacyAgreementAcceptedVersion";
    private const string AccountValueName = "PrivacyAgreementAcceptedBy";
    private const string TimeValueName = "PrivacyAgreementAcceptedUtc";

    /// <summary>
    /// Lines are joined with CRLF; the self-test turns them back into LF lines and expects "1.
    /// Program purpose" first, numbered headings in order, and "END OF AGREEMENT" only as the last
    /// line.
    /// </summary>
    internal static readonly string AgreementBodyText = string.Join("\r\n", new[]
    {
        "1. Program purpose",
        "CynoVan ArtifactTrust Pro GUI 3.1 (x64), published by CynoVan Software Development, helps you sign your own files with Microsoft Azure Artifact Signing. It prepares this computer, signs you in to Microsoft Azure through the Azure CLI, lists the Artifact Signing accounts and certificate profiles your account can use, signs the files you choose, verifies each signature and timestamp, and reports the result.",
        "This is agreement 2026.10.10.1, effective October 10, 2026. No setup, sign-in, file access, or signing occurs until you accept it.",
        "",
        "2. Microsoft components",
        "Signing needs Microsoft components. The program checks for them and installs only those that are missing:",
        "• Microsoft Azure CLI",
        "• Microsoft .NET 8 Runtime",
        "• Microsoft Visual C++ Redistributable (x64)",
        "• Windows SDK Signing Tools (SignTool) and Microsoft Artifact Signing Client Tools",
        "• The Azure CLI artifact-signing extension",
        "These installers are bundled inside this program; nothing is downloaded for setup. Before an installer runs, its SHA-256 hash is checked against the program's catalog, and a file that does not match is not run. The installers run silently with Administrator rights. Windows may ask you to restart before setup can finish. Each component is Microsoft software under Microsoft's own license and privacy terms; for example, the Azure CLI may send usage data to Microsoft according to its own settings.",
        "",
        "3. Microsoft account security",
        "Sign-in takes place in Microsoft's own pages in your web browser, started through the Azure CLI. The first connection may need two sign-ins: one for your account and one for the tenant's multi-factor authentication.",
        "• This program never sees, asks for, or stores your password or multi-factor authentication codes.",
        "• It keeps only its own Azure CLI session for this Windows account, separate from any other Azure CLI profile, and remembers the directory (tenant) you used so it can restore the session at the next start.",
        "• It reads your subscriptions, Artifact Signing accounts, and certificate profiles. It does not create or change Azure roles, permissions, accounts, or profiles.",
        "• Sign out of this program (in the sidebar) removes its saved session. Uninstalling the program removes it as well.",
        "",
        "4. Files, backups, and reports",
        "The files you choose stay on this computer.",
        "• Before a file is signed, an unsigned backup is written beside it and checked by SHA-256.",
        "• Only the file's digest (hash), with the account and certificate profile you selected, is sent to Microsoft's Artifact Signing service. Microsoft's timestamp service receives a hash of the signature.",
        "• The signed file replaces the original in place; its signature names the identity on your certificate profile, which anyone who receives the file can read.",
        "• After signing, a PDF report with the file's name, location, SHA-256 values, and verification results is written beside the file. When several files are signed together, a summary is shown instead.",
        "The program sends no files, reports, or account details to CynoVan Software Development.",
        "",
        "5. Records kept on this computer",
        "• Your acceptance of this agreement: its version and the time, stored for this Windows account under HKEY_CURRENT_USER\\Software\\CynoVan\\ArtifactTrustPro.",
        "• The program's own Azure CLI session, described in section 3.",
        "• If the program cannot start, a diagnostic log in the Windows temporary folder. Such logs older than seven days are deleted when the next one is written.",
        "",
        "6. Accept or exit",
        "Select Accept and continue to record your acceptance and start setup. Select Decline and exit to close the program; nothing is installed, signed in, or changed. You can read this agreement again at any time from the Privacy agreement link in the sidebar.",
        "",
        "7. Changes to this agreement",
        "If this agreement changes, the program shows the new version before its next use and continues only after you accept it.",
        "",
        "END OF AGREEMENT"
    });

    /// <summary>
    /// Returns true with no UI when the current version is already recorded; otherwise only a
    /// DialogResult.OK from the non-review form counts as acceptance, and any other way of closing
    /// it returns false.
    /// </summary>
    internal static bool EnsureAccepted()
    {
        if (IsCurrentVersionAccepted()) return true;
        using var form = new PrivacyAgreementForm(false);
        return form.ShowDialog() == DialogResult.OK;
    }

    /// <summary>
    /// Opens the form in review mode, owned by the caller's window; the dialog result is ignored,
    /// so nothing is recorded here.
    /// </summary>
    internal static void ShowForReview(IWin32Window owner)
    {
        using var form = new PrivacyAgreementForm(true);
        form.ShowDialog(owner);
    }

    /// <summary>
    /// Never throws: every failure, including registry exceptions, returns false with a message,
    /// and true comes only after the written values are read back.
    /// </summary>
    internal static bool TryRecordAcceptance(out string errorMessage)
    {
        try
        {
            // Computed once before writing so the exact same round-trip ("O") string can be
            // compared ordinally on read-back.
            var acceptedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
            {
                // CreateSubKey can return null instead of throwing, which is reported as a
                // failure.
                if (key is null)
                {
                    errorMessage = $@"Windows did not open HKEY_CURRENT_USER\{RegistryKeyPath} for writing.";
                    return false;
                }
                key.SetValue(VersionValueName, AgreementVersion, RegistryValueKind.String);
                key.SetValue(AccountValueName, $@"{Environment.UserDomainName}\{Environment.UserName}", RegistryValueKind.String);
                key.SetValue(TimeValueName, acceptedUtc, RegistryValueKind.String);
                // Flushed before the key is reopened, so the read-back sees the stored values.
                key.Flush();
            }
            // A separate read-only handle; if the key cannot be opened, check is null and both
            // comparisons below fail, so the method returns false.
            using var check = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
            if (!string.Equals(check?.GetValue(VersionValueName) as string, AgreementVersion, StringComparison.Ordinal) ||
                !string.Equals(check?.GetValue(TimeValueName) as string, acceptedUtc, StringComparison.Ordinal))
            {
                errorMessage = $@"The acceptance written to HKEY_CURRENT_USER\{RegistryKeyPath} could not be read back.";
                return false;
            }
            errorMessage = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            // The exception message is prefixed with the key path so the user can see which key
            // failed.
            errorMessage = $@"HKEY_CURRENT_USER\{RegistryKeyPath}: {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException at the first rule that fails and returns normally when the
    /// text is well formed.
    /// </summary>
    internal static void RunDeterministicSelfTests()
    {
        var lines = AgreementBodyText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        if (lines[0] != "1. Program purpose")
            throw new InvalidOperationException("The privacy agreement must start with \"1. Program purpose\".");
        var expected = 1;
        foreach (var line in lines)
        {
            // A line counts as a heading only when ". " sits at index 1 or 2 after digits alone,
            // so headings 1 to 99 qualify; "7. Changes…" gives separator 1 and prefix "7", while
            // bullets, blank lines and sentences whose first ". " lies further in are skipped.
            var separator = line.IndexOf(". ", StringComparison.Ordinal);
            if (separator is < 1 or > 2 || !line.Substring(0, separator).All(char.IsDigit)) continue;
            // expected rises only on heading lines, so after "1." it is 2, and a heading "3." at
            // that point throws.
            if (int.Parse(line.Substring(0, separator), CultureInfo.InvariantCulture) != expected)
                throw new InvalidOperationException($"The privacy agreement section \"{line}\" is out of order; section {expected} was expected.");
            expected++;
        }
        // IndexOf returns the first match, so its equality with the last index proves there is no
        // earlier "END OF AGREEMENT" line.
        if (lines[lines.Length - 1] != "END OF AGREEMENT" || Array.IndexOf(lines, "END OF AGREEMENT") != lines.Length - 1)
            throw new InvalidOperationException("The privacy agreement must end with a single \"END OF AGREEMENT\" line.");
        if (!AgreementBodyText.Contains(AgreementVersion, StringComparison.Ordinal))
            throw new InvalidOperationException($"The privacy agreement does not name its version {AgreementVersion}.");
    }

    /// <summary>
    /// Both review and non-review forms are shown fully transparent, off-screen and without a
    /// taskbar button, so the probe stays invisible.
    /// </summary>
    internal static void RunUiLayoutProbe()
    {
        foreach (var reviewOnly in new[] { false, true })
        {
            using var form = new PrivacyAgreementForm(reviewOnly) { Opacity = 0, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000) };
            try
            {
                form.Show();
                // Processes pending window messages so the shown form lays out its controls before
                // validation.
                Application.DoEvents();
                form.ValidateCriticalLayout();
            }
            finally
            {
                // Runs even when validation throws, and the using declaration then disposes the
                // form.
                form.Close();
            }
        }
    }

    /// <summary>
    /// Any registry exception or a missing key counts as "not accepted", so startup shows the
    /// dialog rather than failing.
    /// </summary>
    private static bool IsCurrentVersionAccepted()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
            return string.Equals(key?.GetValue(VersionValueName) as string, AgreementVersion, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }
}
