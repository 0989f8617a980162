using System.IO;
using System.Reflection;

namespace CynoVan.AzureSigningProgram.Tests;

[Collection(StandInCollection.Name)]
public sealed class ProgramTests
{
    /// <summary>
    /// This is the tail of the command the installer prints. The test prefixes it with a quote and
    /// the app folder, giving "&lt;app&gt;\winsdksetup.exe" /features OptionId.SigningTools /q
    /// /norestart.
    /// </summary>
    private const string ManualCommand = "winsdksetup.exe\" /features OptionId.SigningTools /q /norestart";

    [Fact]
    public void Installer001_prints_the_manual_command_without_cmd_and_installs_signtool_through_it()
    {
        string r = Repo.NewRoot(), app = Path.Combine(r, "001"), bin = Path.Combine(r, "bin"), dll = Path.Combine(app, "WindowsSignToolInstaller.dll");
        Repo.Run("cp", ["-R", Repo.Build001 + "/.", app], r);
        File.Copy(Repo.Host, Path.Combine(app, "winsdksetup.exe"));
        var env = Repo.Env(r);
        env["STANDIN_INSTALL_SECONDS"] = "0";
        string kits = Path.Combine(r, "Windows Kits/10/bin");
        // True once any version folder under Windows Kits/10/bin holds x64/signtool.exe, since the
        // version folder's name is not fixed.
        bool SignTool() => Directory.Exists(kits) && Directory.GetDirectories(kits).Any(v => File.Exists(Path.Combine(v, "x64/signtool.exe")));

        var failed = Repo.Run("dotnet", [dll], app, env);
        Assert.Contains("Following error occured while installing signtool.exe", failed.Output);
        Assert.Contains("Please run the following command manually: \"" + app + "\\" + ManualCommand, failed.Output);

        Directory.CreateDirectory(bin);
        string cmd = bin + "/" + @"C:\WINDOWS\System32\CMD.exe";
        File.WriteAllText(cmd, $"#!/bin/sh\nexec mono \"{r}/System32/cmd.exe\" \"$@\"\n");
        Repo.Run("chmod", ["+x", cmd], r);
        env["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
        var installed = Repo.Run("dotnet", [dll], app, env);
        Assert.True(installed.Code == 0, $"exit {installed.Code}: {installed.Output}");
        Assert.DoesNotContain("error occured", installed.Output);
        // Polls for up to 20 seconds, so a signtool.exe that appears after the installer process
        // has exited still counts.
        Assert.True(Repo.WaitFor(SignTool, 20), "No signtool.exe under " + kits + "\n" + installed.Output);
        Repo.Delete(r);
    }

    [Fact]
    public void Startup_probe_passes_on_a_fresh_computer_and_installs_nothing()
    {
        string r = Repo.NewRoot();
        var probe = Repo.Run("mono", [Repo.Gui, "--startup-probe"], r, Repo.Env(r));
        // On failure the message also carries every file in the root's Temp folder, where the
        // startup log is written.
        Assert.True(probe.Code == 0, $"exit {probe.Code}: {probe.Output}" + string.Join("\n", Directory.GetFiles(Path.Combine(r, "Temp")).Select(File.ReadAllText)));
        Assert.False(File.Exists(Path.Combine(r, "Microsoft SDKs/Azure/CLI2/wbin/az.cmd")));
        Assert.False(Directory.Exists(Path.Combine(r, "dotnet")) || Directory.Exists(Path.Combine(r, "Windows Kits")));
        Assert.False(Directory.Exists(Path.Combine(r, "Users/standin/.local/share/CynoVan")));
        Repo.Delete(r);
    }

    [Fact]
    public void Uninstall_cleanup_removes_the_sign_in_state_and_refuses_other_arguments()
    {
        string r = Repo.NewRoot(), data = Path.Combine(r, "Users/standin/.local/share/CynoVan/ArtifactTrustPro");
        string session = Path.Combine(data, "AzureCli"), remembered = Path.Combine(data, "remembered-directory.txt");
        Directory.CreateDirectory(session);
        File.WriteAllText(Path.Combine(session, "azureProfile.json"), "{}");
        File.WriteAllText(remembered, Repo.Azure.GetProperty("tenant").Str("id"));

        // Passing another argument with the cleanup switch must be refused with exit code 64. The
        // session folder and remembered file must stay in place.
        Assert.Equal(64, Repo.Run("mono", [Repo.Gui, "--uninstall-cleanup", "--startup-probe"], r, Repo.Env(r)).Code);
        Assert.True(File.Exists(remembered) && Directory.Exists(session));
        var cleanup = Repo.Run("mono", [Repo.Gui, "--uninstall-cleanup"], r, Repo.Env(r));
        Assert.True(cleanup.Code == 0, $"exit {cleanup.Code}: {cleanup.Output}");
        Assert.False(Directory.Exists(session) || File.Exists(remembered));
        Repo.Delete(r);
    }

    [Fact]
    public void Start_without_administrator_exits_4_with_a_startup_log_in_the_windows_temp_folder()
    {
        string r = Repo.NewRoot();
        // The root is opened to every user because, when the tests run as root, setpriv reruns the
        // probe under a different user and group id with no supplementary groups.
        Repo.Run("chmod", ["-R", "a+rwX", r], r);
        string[] gui = ["mono", Repo.Gui, "--startup-probe"];
        var run = Environment.UserName == "root"
            ? Repo.Run("setpriv", ["--reuid=65534", "--regid=65534", "--clear-groups", .. gui], r, Repo.Env(r))
            : Repo.Run(gui[0], gui.Skip(1).ToArray(), r, Repo.Env(r));
        Assert.True(run.Code == 4, $"exit {run.Code}: {run.Output}");
        string log = Assert.Single(Directory.GetFiles(Path.Combine(r, "Temp"), "ZENRITRO-AzureSigning-Startup-*.log"));
        Assert.Contains("Administrator", File.ReadAllText(log));
        Repo.Delete(r);
    }

    [Fact]
    public void Main_exits_5_while_uninstalling_and_3_while_another_instance_runs()
    {
        // The uninstall mutex only has to exist: it is created without being owned, and Main must
        // still return 5.
        using (new Mutex(false, @"Global\CynoVan-Azure-Signing-Program-Uninstall-5F16685C"))
        {
            Assert.Equal(5, RunMain("--startup-probe"));
        }
        using ManualResetEventSlim held = new(), release = new();
        // A mutex belongs to the thread that took it, and only that thread may release it. So a
        // dedicated thread holds the instance mutex from the held signal until the test sets
        // release.
        Thread other = new(() =>
        {
            using Mutex instance = new(true, @"Global\CynoVan-Azure-Signing-Program-5F16685C");
            held.Set();
            release.Wait();
            instance.ReleaseMutex();
        }) { IsBackground = true };
        other.Start();
        held.Wait();
        try
        {
            Assert.Equal(3, RunMain("--startup-probe"));
        }
        finally
        {
            // Released and joined even when the assertion fails, so later tests do not find the
            // instance mutex still held.
            release.Set();
            other.Join();
        }
    }

    private static int RunMain(params string[] args)
    {
        int code = -1;
        // Main is private and static and returns int. It runs on the STA thread, and an exception
        // from it reaches the caller through Repo.Sta.
        Repo.Sta(() => code = (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!);
        return code;
    }
}
