using System.IO;
using Microsoft.Win32;

namespace CynoVan.AzureSigningProgram.Tests;

[Collection(StandInCollection.Name)]
public sealed class WorkflowTests(StandInRoot root)
{
    [Fact]
    public async Task Readiness_installs_each_missing_prerequisite_then_all_six_are_ready()
    {
        // The fresh root lists six checks in this order. Only windows is Ready, and it is the only
        // one that cannot be installed.
        Assert.Equal(["windows", "azure-cli", "dotnet8", "vcredist", "artifact-tools", "artifact-extension"], root.Fresh.Select(c => c.Id));
        Assert.All(root.Fresh, c => Assert.Equal(c.Id == "windows" ? CheckState.Ready : CheckState.Missing, c.State));
        Assert.All(root.Fresh, c => Assert.Equal(c.Id != "windows", c.CanInstall));

        var installed = await root.InstalledAsync();
        // Only missing checks are installed, in SetupOrder, and all five were missing, so the
        // results follow SetupOrder exactly.
        Assert.Equal(StandInRoot.SetupOrder, installed.Select(c => c.Id));
        Assert.All(installed, c => Assert.True(c.State == CheckState.Ready, c.Id + ": " + c.Detail));
        Assert.All(await new SigningWorkflow(false).CheckPrerequisitesAsync(Repo.Ct()),
            c => Assert.True(c.State == CheckState.Ready, c.Id + ": " + c.Detail));
    }

    [Fact]
    public async Task Failing_installer_reports_its_exit_code_and_installs_nothing()
    {
        await root.InstalledAsync();
        var workflow = new SigningWorkflow(false);
        string runtime = Path.Combine(root.R, "dotnet");
        // Deleting the runtime folder makes the dotnet8 check Missing again.
        Directory.Delete(runtime, true);
        var missing = (await workflow.CheckPrerequisitesAsync(Repo.Ct())).Single(c => c.Id == "dotnet8");
        Assert.Equal(CheckState.Missing, missing.State);

        Environment.SetEnvironmentVariable("STANDIN_INSTALLER_EXIT", "dotnet8:67");
        try
        {
            var error = await Assert.ThrowsAsync<WorkflowException>(() => workflow.InstallPrerequisiteAsync(missing, new Log(), Repo.Ct()));
            Assert.Contains("67", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STANDIN_INSTALLER_EXIT", null);
        }
        // The failed install must leave no runtime folder, and a second attempt must install it.
        Assert.False(Directory.Exists(runtime));
        Assert.Equal(CheckState.Ready, (await workflow.InstallPrerequisiteAsync(missing, new Log(), Repo.Ct())).State);
    }

    [Theory]
    [InlineData("Server Core", "22631", false)]
    [InlineData("Client", "9600", false)]
    [InlineData("Server", "14393", true)]
    public async Task Windows_check_accepts_only_supported_editions_and_builds(string type, string build, bool supported)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", true)!;
        try
        {
            key.SetValue("InstallationType", type);
            key.SetValue("CurrentBuildNumber", build);
            key.Flush();
            var windows = (await new SigningWorkflow(false).CheckPrerequisitesAsync(Repo.Ct())).Single(c => c.Id == "windows");
            // Server Core and build 9600 are refused with Failed; Server at build 14393 is Ready.
            Assert.True(windows.State == (supported ? CheckState.Ready : CheckState.Failed), windows.Detail);
            Assert.False(windows.CanInstall);
        }
        finally
        {
            key.SetValue("InstallationType", "Client");
            key.SetValue("CurrentBuildNumber", "22631");
            key.Flush();
        }
    }

    [Fact]
    public async Task Probe_workflow_refuses_to_install_or_sign_in()
    {
        // True makes a probe workflow, so installing and signing in must both throw
        // WorkflowException.
        var probe = new SigningWorkflow(true);
        await Assert.ThrowsAsync<WorkflowException>(() => probe.InstallPrerequisiteAsync(root.Fresh.Single(c => c.Id == "dotnet8"), new Log(), Repo.Ct()));
        await Assert.ThrowsAsync<WorkflowException>(() => probe.SignInAsync(new Log(), Repo.Ct()));
    }

    [Fact]
    public async Task Sign_in_is_restored_and_sign_out_keeps_or_forgets_the_directory()
    {
        await root.InstalledAsync();
        var user = Repo.Azure.GetProperty("user");
        string tenant = Repo.Azure.GetProperty("tenant").Str("id");
        AzureIdentity expected = new(user.Str("displayName"), user.Str("userPrincipalName"), tenant);
        var workflow = new SigningWorkflow(false);
        // Signing out with true first gives a start with no session and no remembered directory.
        await workflow.SignOutAsync(true, Repo.Ct());

        Assert.Equal(expected, await workflow.SignInAsync(new Log(), Repo.Ct()));
        Assert.Equal(expected, await new SigningWorkflow(false).TryRestoreSignInAsync(new Log(), Repo.Ct()));

        // Signing out with false ends the session but keeps the tenant in the remembered directory
        // file.
        await workflow.SignOutAsync(false, Repo.Ct());
        Assert.Null(await new SigningWorkflow(false).TryRestoreSignInAsync(new Log(), Repo.Ct()));
        Assert.Equal(tenant, File.ReadAllText(SigningWorkflow.RememberedDirectoryFile).Trim());
        // A remembered directory that is not the account's tenant makes sign-in fail until signing
        // out with true forgets it.
        File.WriteAllText(SigningWorkflow.RememberedDirectoryFile, Guid.NewGuid().ToString());
        await Assert.ThrowsAsync<WorkflowException>(() => workflow.SignInAsync(new Log(), Repo.Ct()));

        await workflow.SignOutAsync(true, Repo.Ct());
        Assert.Equal(expected, await workflow.SignInAsync(new Log(), Repo.Ct()));
    }

    [Fact]
    public async Task Discovery_finds_the_accounts_and_profiles_of_the_chosen_subscription_or_of_all()
    {
        var identity = await root.SignedInAsync();
        var workflow = new SigningWorkflow(false);
        var subscriptions = Repo.Azure.GetProperty("subscriptions").EnumerateArray().ToArray();
        var accounts = subscriptions[0].GetProperty("accounts").EnumerateArray().ToArray();

        // Discovery of the first subscription must return exactly its accounts and profiles from
        // the data file, with each profile's resource id under its account's.
        var one = await workflow.DiscoverAzureResourcesAsync(identity, subscriptions[0].Str("id"), new Log(), Repo.Ct());
        Assert.Equal(accounts.Length, one.Accounts.Count);
        Assert.Equal(accounts.Sum(a => a.GetProperty("profiles").GetArrayLength()), one.Profiles.Count);
        foreach (var data in accounts)
        {
            var account = one.Accounts.Single(a => a.Name == data.Str("name"));
            Assert.Equal(data.Str("accountUri"), account.Endpoint);
            foreach (var profileData in data.GetProperty("profiles").EnumerateArray())
            {
                var profile = one.Profiles.Single(p => p.Name == profileData.Str("name"));
                Assert.Equal(profileData.Str("status"), profile.Status);
                Assert.Equal(profileData.Str("subjectName"), profile.Subject);
                Assert.StartsWith(account.ResourceId + "/", profile.ResourceId, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Discovery across all subscriptions lists them in the data file's order and finds the
        // same accounts, compared as sorted resource ids.
        var all = await workflow.DiscoverAzureResourcesAsync(identity, "", new Log(), Repo.Ct());
        Assert.Equal(subscriptions.Select(s => s.Str("id")), all.Subscriptions.Select(s => s.Id));
        Assert.Equal(one.Accounts.Select(a => a.ResourceId).OrderBy(x => x), all.Accounts.Select(a => a.ResourceId).OrderBy(x => x));

        // The second subscription has no accounts in the data, so discovery must return empty
        // lists rather than fail.
        var empty = await workflow.DiscoverAzureResourcesAsync(identity, subscriptions[1].Str("id"), new Log(), Repo.Ct());
        Assert.Empty(empty.Accounts);
        Assert.Empty(empty.Profiles);
    }
}
