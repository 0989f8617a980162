using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CynoVan.AzureSigningProgram.Tests;

[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandInRoot>
{
    /// <summary>
    /// Every test class carries this collection name, so xUnit runs them one after another and
    /// gives them the same StandInRoot.
    /// </summary>
    public const string Name = "stand-in Windows root";
}

/// <summary>One stand-in Windows root per test run for the in-process tests (Mono reads HOME and the registry path once).</summary>
public sealed class StandInRoot : IDisposable
{
    /// <summary>
    /// This is the install order, which differs from the order in which CheckPrerequisitesAsync
    /// lists the checks (windows, azure-cli, dotnet8, vcredist, …).
    /// </summary>
    internal static readonly string[] SetupOrder = ["vcredist", "dotnet8", "azure-cli", "artifact-tools", "artifact-extension"];
    internal readonly string R;
    internal readonly IReadOnlyList<PrerequisiteCheck> Fresh;
    /// <summary>
    /// Each task is created on first call and then reused, so installing and discovery happen once
    /// per run, whichever test asks first.
    /// </summary>
    private Task<List<PrerequisiteCheck>>? _installed;
    private Task<AzureDiscoveryResult>? _discovery;

    public StandInRoot()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        // The root sits two folders above HOME: HOME=/tmp/atp-tests-x/Users/standin gives
        // R=/tmp/atp-tests-x.
        R = Path.GetDirectoryName(Path.GetDirectoryName(home))!;
        // Because R is deleted next, only a HOME of this shape under an atp-tests- folder is
        // accepted.
        if (!home.EndsWith("/Users/standin", StringComparison.Ordinal) || !Path.GetFileName(R).StartsWith("atp-tests-", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Mono reads HOME once at start: run with HOME=/tmp/atp-tests-<new>/Users/standin (tests/run.sh does).");
        }
        Repo.Delete(R);
        Repo.NewRoot(R);
        foreach (var pair in Repo.Env(R))
        {
            Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        }
        Environment.SetEnvironmentVariable("STANDIN_INSTALL_SECONDS", "0");
        Environment.SetEnvironmentVariable("STANDIN_LOGIN_SECONDS", "0");
        Environment.CurrentDirectory = R;
        // The constructor cannot await, so it blocks on the check run started on the thread pool.
        Fresh = Task.Run(() => new SigningWorkflow(false).CheckPrerequisitesAsync(Repo.Ct())).GetAwaiter().GetResult();
    }

    /// <summary>Installs every missing prerequisite once, in the GUI's setup order; the results in that order.</summary>
    internal Task<List<PrerequisiteCheck>> InstalledAsync() => _installed ??= Task.Run(async () =>
    {
        var workflow = new SigningWorkflow(false);
        var checks = await workflow.CheckPrerequisitesAsync(Repo.Ct());
        List<PrerequisiteCheck> results = new();
        // Single throws if an id in SetupOrder is missing or repeated among the checks. Checks
        // already Ready are skipped, so the list can be shorter than SetupOrder.
        foreach (var check in SetupOrder.Select(id => checks.Single(c => c.Id == id)).Where(c => c.State == CheckState.Missing))
        {
            results.Add(await workflow.InstallPrerequisiteAsync(check, new Log(), Repo.Ct()));
        }
        return results;
    });

    internal async Task<AzureIdentity> SignedInAsync()
    {
        await InstalledAsync();
        var workflow = new SigningWorkflow(false);
        // A saved session is restored when one exists; otherwise a new sign-in runs.
        return await workflow.TryRestoreSignInAsync(new Log(), Repo.Ct()) ?? await workflow.SignInAsync(new Log(), Repo.Ct());
    }

    internal async Task<SigningRequest> RequestAsync(string file, bool activeProfile, bool pdf = true)
    {
        var found = await (_discovery ??= Task.Run(async () =>
            await new SigningWorkflow(false).DiscoverAzureResourcesAsync(await SignedInAsync(), "", new Log(), Repo.Ct())));
        // False picks the first profile whose status is not Active.
        var profile = found.Profiles.First(p => (p.Status == "Active") == activeProfile);
        // The trailing slash keeps prefixes whole: account /a matches profile /a/p but not /ab/p.
        var account = found.Accounts.Single(a => profile.ResourceId.StartsWith(a.ResourceId + "/", StringComparison.OrdinalIgnoreCase));
        var subscription = found.Subscriptions.Single(s => account.ResourceId.StartsWith("/subscriptions/" + s.Id + "/", StringComparison.OrdinalIgnoreCase));
        return new SigningRequest(file, subscription, account, profile, "http://timestamp.acs.microsoft.com", "Test " + Path.GetFileName(file), pdf);
    }

    internal string NewFile(string name)
    {
        // Each file gets its own GUID-named folder, so names can repeat across tests and a folder
        // listing shows only that file.
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(R, "work", Guid.NewGuid().ToString("N"))).FullName, name);
        File.WriteAllText(path, "Write-Output 'ArtifactTrust test " + name + "'\r\n");
        return path;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = Path.GetTempPath();
        Repo.Delete(R);
    }
}

internal static class Repo
{
    /// <summary>
    /// Walks up from the test assembly's folder to the one holding the solution file, and throws at
    /// the filesystem root if none does.
    /// </summary>
    public static readonly string Root = FindRoot(Path.GetDirectoryName(typeof(Repo).Assembly.Location)!);
    public static string Host => Path.Combine(Root, "stubs/StandInWindows/bin/Release/net48/StandInWindows.exe");
    public static string Gui => Path.Combine(Root, "002_ArtifactTrustProGUI/src/bin/Release/net48/ArtifactTrustProGUI.exe");
    public static string Build001 => Path.Combine(Root, "001_WindowsSignToolInstaller/src/WindowsSignToolInstaller/bin/Release/net8.0");
    /// <summary>
    /// Parsed once; tests take the expected user, tenant and subscription data from it.
    /// </summary>
    public static readonly JsonElement Azure = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "stubs/azure-data.json"))).RootElement;

    private static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "ArtifactTrustPro.slnx"))
        ? folder
        : FindRoot(Path.GetDirectoryName(folder) ?? throw new DirectoryNotFoundException("ArtifactTrustPro.slnx"));

    public static CancellationToken Ct() => new CancellationTokenSource(TimeSpan.FromMinutes(3)).Token;

    public static string Str(this JsonElement element, string name) => element.GetProperty(name).GetString()!;

    public static string Sha(string path)
    {
        using var sha = SHA256.Create();
        // Upper-case hex with the dashes removed: BitConverter prints bytes 0xAB 0x01 as AB-01,
        // which becomes AB01.
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
    }

    /// <summary>A fresh stand-in root laid out by the stand-in host (fixture setup).</summary>
    public static string NewRoot(string? root = null)
    {
        // Without a path, the root is atp-tests- plus the first 10 hex digits of a new GUID, under
        // the temp folder.
        root ??= Path.Combine(Path.GetTempPath(), "atp-tests-" + Guid.NewGuid().ToString("N").Substring(0, 10));
        var layout = Run("mono", [Host, "--layout", root], Path.GetTempPath());
        Assert.True(layout.Code == 0, layout.Output);
        return root;
    }

    /// <summary>
    /// A null value means the variable is removed rather than set.
    /// </summary>
    public static Dictionary<string, string?> Env(string root) => new()
    {
        ["SystemRoot"] = root,
        ["HOME"] = Path.Combine(root, "Users/standin"),
        ["MONO_REGISTRY_PATH"] = Path.Combine(root, "Registry"),
        ["XDG_DATA_HOME"] = null,
        ["STANDIN_INSTALLER_EXIT"] = null
    };

    public static (int Code, string Output) Run(string file, string[] args, string directory, IDictionary<string, string?>? env = null)
    {
        // Each argument is wrapped in quotes with inner quotes escaped, so a"b is passed as
        // "a\"b".
        ProcessStartInfo start = new(file, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory
        };
        foreach (var pair in env ?? new Dictionary<string, string?>())
        {
            start.EnvironmentVariables.Remove(pair.Key);
            if (pair.Value is not null) start.EnvironmentVariables[pair.Key] = pair.Value;
        }
        StringBuilder output = new();
        using Process process = Process.Start(start)!;
        // Both streams go to one buffer in arrival order. The lock is needed because the handlers
        // run on different threads.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!process.WaitForExit(120_000))
        {
            process.Kill();
            throw new TimeoutException($"{file} {start.Arguments} did not exit in 120 s:\n{output}");
        }
        // The parameterless wait also lets the redirected output finish arriving after the timed
        // wait returns.
        process.WaitForExit();
        lock (output) return (process.ExitCode, output.ToString());
    }

    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        // The condition is checked at least once and then every 250 ms. False is returned only
        // after the deadline has passed.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(250))
        {
            if (DateTime.UtcNow > end) return false;
        }
        return true;
    }

    /// <summary>Runs a Windows Forms body on the tests' one STA thread: Mono posts every UI continuation to the first UI thread.</summary>
    public static void Sta(Action body)
    {
        Exception? error = null;
        ManualResetEventSlim done = new();
        // The body's exception is captured on the UI thread and rethrown below with its original
        // stack.
        UiThread.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        // The 90-second limit bounds a body that never returns, for example one blocked in a modal
        // window.
        Assert.True(done.Wait(TimeSpan.FromSeconds(90)), "The UI thread did not finish (a modal window?).");
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    private static readonly BlockingCollection<Action> UiThread = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        BlockingCollection<Action> bodies = new();
        // A background thread, so it never keeps the process alive; bodies run one at a time in
        // the order added.
        Thread thread = new(() => { foreach (var body in bodies.GetConsumingEnumerable()) body(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return bodies;
    }

    /// <summary>
    /// Exactly one descendant must match; with no match function, every descendant of type T
    /// counts.
    /// </summary>
    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        Descendants(root).OfType<T>().Single(c => match?.Invoke(c) ?? true);

    private static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    public static void Delete(string folder)
    {
        // Failures to delete are ignored, including a folder that no longer exists.
        try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

internal sealed class Log : IProgress<WorkflowProgress>
{
    public void Report(WorkflowProgress value) { }
}
