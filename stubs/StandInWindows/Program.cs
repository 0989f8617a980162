// Stand-in Windows host: plays, by the file name it is started under, the Windows programs the products start
// (cmd.exe, msiexec.exe, powershell.exe, explorer.exe, az.cmd, signtool.exe and the installers winsdksetup.exe,
// dotnet-runtime-8-win-x64.exe, VC_redist.x64.exe) on the stand-in Windows root $SystemRoot.
// `mono StandInWindows.exe --layout <R> [--unsupported-windows]` lays out a fresh root R.
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace CynoVan.StandInWindows;

internal static class Program
{
    internal static string Self => typeof(Program).Assembly.Location;

    internal static string Root => Env("SystemRoot") ?? throw new InvalidOperationException("SystemRoot is not set.");

    internal static string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

    internal static string WinPath(string path) => path.Replace('\\', '/');

    internal static int Fail(int code, string message)
    {
        Console.Error.WriteLine(message);
        return code;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "--layout") return Layout(args[1], args.Contains("--unsupported-windows"));
        string role = Path.GetFileName(WinPath(Self)).ToLowerInvariant();
        try
        {
            return Run(role, args);
        }
        catch (Exception e)
        {
            return Fail(1, role + " (stand-in): " + e.Message);
        }
    }

    private static int Run(string role, string[] args) => role switch
    {
        "cmd.exe" => Cmd(args),
        "msiexec.exe" => MsiExec(args),
        "winsdksetup.exe" => Installer("windows-sdk", "/features OptionId.SigningTools /q /norestart",
            Has(args, "OptionId.SigningTools") && Has(args, "/q", "/quiet") && Has(args, "/norestart"),
            () => CopySelf(Path.Combine(Root, "Windows Kits/10/bin/10.0.26100.0/x64/signtool.exe"))),
        "dotnet-runtime-8-win-x64.exe" => Installer("dotnet8", "/install /quiet /norestart", ExeSilent(args),
            () => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "dotnet/shared/Microsoft.NETCore.App/8.0.11")).FullName,
                "stand-in.txt"), "Stand-in .NET 8 runtime\n")),
        "vc_redist.x64.exe" => Installer("vcredist", "/install /quiet /norestart", ExeSilent(args), () =>
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64");
            // Only Installed is written and no runtime files are placed, whereas the real
            // redistributable installs the libraries and also records version values under this
            // key.
            key.SetValue("Installed", 1, RegistryValueKind.DWord);
        }),
        "az.cmd" => AzureCli.Run(args),
        "signtool.exe" => Signing.SignTool(args),
        "powershell.exe" => Signing.PowerShell(args),
        "explorer.exe" => ExplorerWindow.Show(args),
        _ => Fail(2, "usage: mono StandInWindows.exe --layout <root> [--unsupported-windows]")
    };

    private static bool Has(string[] args, params string[] names) => args.Any(a => names.Contains(a, StringComparer.OrdinalIgnoreCase));

    private static bool ExeSilent(string[] args) => Has(args, "/install") && Has(args, "/quiet", "/q") && Has(args, "/norestart");

    private static void CopySelf(string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(Self, target, true);
    }

    // cmd.exe /d /s /c "call "<tool>" "arg"…" (one argument, inner quotes doubled) or /c "<dir>\winsdksetup.exe" args… (split).
    private static int Cmd(string[] args)
    {
        // Only /c is run. /k, an interactive start and built-in commands such as echo are not, and
        // the command must be a file path, as no PATH or PATHEXT lookup is done.
        int c = Array.FindIndex(args, a => a.Equals("/c", StringComparison.OrdinalIgnoreCase));
        if (c < 0) return Fail(1, "The stand-in cmd.exe runs /c <command> only.");
        string[] rest = args.Skip(c + 1).ToArray();
        List<string> words = rest.Length == 1 ? SplitCommandLine(rest[0], Has(args.Take(c).ToArray(), "/s")) : rest.ToList();
        if (words.Count > 0 && words[0].Equals("call", StringComparison.OrdinalIgnoreCase)) words.RemoveAt(0);
        if (words.Count == 0) return 0;
        string tool = Path.GetFullPath(WinPath(words[0]));
        string[] toolArgs = words.Skip(1).ToArray();
        if (!File.Exists(tool)) return Fail(9009, "'" + words[0] + "' is not recognized as an internal or external command,\noperable program or batch file.");
        // A copy of this host plays its role in this process: killing cmd.exe then stops the tool, as a tree kill does.
        if (File.ReadAllBytes(tool).SequenceEqual(File.ReadAllBytes(Self))) return Run(Path.GetFileName(tool).ToLowerInvariant(), toolArgs);
        // Mono splits Arguments like a POSIX shell: in double quotes \ " $ ` take a backslash.
        string arguments = string.Join(" ", toolArgs.Select(a => "\"" + string.Concat(a.Select(ch => "\\\"$`".IndexOf(ch) >= 0 ? "\\" + ch : ch.ToString())) + "\""));
        using Process process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    private static List<string> SplitCommandLine(string line, bool stripOuterQuotes)
    {
        line = line.Trim();
        int last = line.LastIndexOf('"');
        if (stripOuterQuotes && line.StartsWith("\"") && last > 0) line = line.Substring(1, last - 1) + line.Substring(last + 1);
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, started = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') word.Append(line[i++]);
            else if (ch == '"') { quoted = !quoted; started = true; }
            else if (!char.IsWhiteSpace(ch) || quoted) { word.Append(ch); started = true; }
            else if (started) { words.Add(word.ToString()); word.Clear(); started = false; }
        }
        if (started) words.Add(word.ToString());
        return words;
    }

    // msiexec.exe /i <package.msi> /qn /norestart; a stand-in .msi is a text "STANDIN-MSI product=<payload id>".
    private static int MsiExec(string[] args)
    {
        // Only /i is handled; removal with /x and the other msiexec modes are not.
        int i = Array.FindIndex(args, a => a.Equals("/i", StringComparison.OrdinalIgnoreCase));
        string? package = i >= 0 && i + 1 < args.Length ? WinPath(args[i + 1]) : null;
        if (package == null) return Fail(1603, "msiexec (stand-in): expected /i <package.msi> /qn /norestart");
        if (!File.Exists(package)) return Fail(1619, "This installation package could not be opened: " + package);
        string content = File.ReadAllText(package).Trim(), prefix = "STANDIN-MSI product=";
        bool silent = Has(args, "/qn", "/quiet") && Has(args, "/norestart");
        return (content.StartsWith(prefix) ? content.Substring(prefix.Length) : "") switch
        {
            "azure-cli" => Installer("azure-cli", "/i <msi> /qn /norestart", silent,
                () => CopySelf(Path.Combine(Root, "Microsoft SDKs/Azure/CLI2/wbin/az.cmd"))),
            "artifact-tools" => Installer("artifact-tools", "/i <msi> /qn /norestart", silent,
                () => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "Microsoft/ArtifactSigningClientTools/bin/x64")).FullName,
                    "Azure.CodeSigning.Dlib.dll"), "Stand-in Artifact Signing dlib\n")),
            _ => Fail(1620, "Not a stand-in installation package: " + package)
        };
    }

    // Every installer: 1603 on wrong silent arguments; takes STANDIN_INSTALL_SECONDS (default 1);
    // STANDIN_INSTALLER_EXIT=<payload id>:<code>[;…] exits with that code, installing nothing (3010 installs).
    private static int Installer(string payloadId, string expected, bool argumentsOk, Action install)
    {
        if (!argumentsOk) return Fail(1603, payloadId + " installer (stand-in): the silent arguments are " + expected);
        Thread.Sleep(TimeSpan.FromSeconds(double.TryParse(Env("STANDIN_INSTALL_SECONDS"), out double s) ? s : 1));
        int code = (Env("STANDIN_INSTALLER_EXIT") ?? "").Split(';', ',').Select(h => h.Split(':'))
            .Where(h => h.Length == 2 && h[0].Trim() == payloadId).Select(h => int.Parse(h[1])).LastOrDefault();
        if (code != 0 && code != 3010) return Fail(code, payloadId + " installer (stand-in): STANDIN_INSTALLER_EXIT " + code);
        try
        {
            install();
        }
        catch (Exception e)
        {
            return Fail(1603, payloadId + " installer (stand-in): " + e.Message);
        }
        Console.WriteLine(payloadId + " installed (stand-in)" + (code == 3010 ? "; restart required." : "."));
        return code;
    }

    // --layout <R>: a fresh stand-in root with only Windows itself present.
    private static int Layout(string rootArg, bool unsupported)
    {
        string root = Path.GetFullPath(rootArg);
        if (Directory.Exists(root))
        {
            if (!File.Exists(Path.Combine(root, "azure-data.json")) && Directory.EnumerateFileSystemEntries(root).Any())
            {
                return Fail(2, root + " exists and is not a stand-in root; not replacing it.");
            }
            Directory.Delete(root, true);
        }
        Directory.CreateDirectory(Path.Combine(root, "Temp"));
        Directory.CreateDirectory(Path.Combine(root, "Users/standin"));
        foreach (string target in new[] { "System32/cmd.exe", "System32/msiexec.exe", "System32/WindowsPowerShell/v1.0/powershell.exe", "explorer.exe" })
        {
            CopySelf(Path.Combine(root, target));
        }
        File.Copy(Path.Combine(Path.GetDirectoryName(Self)!, "azure-data.json"), Path.Combine(root, "azure-data.json"));
        // Mono keeps HKLM in $MONO_REGISTRY_PATH/LocalMachine, HKCU in $HOME/.mono/registry/CurrentUser, read at first use.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "Registry"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "Users/standin"));
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            key.SetValue("CurrentBuildNumber", "22631");
            key.SetValue("CurrentBuild", "22631");
            key.SetValue("InstallationType", unsupported ? "Server Core" : "Client");
            key.SetValue("ProductName", unsupported ? "Windows Server 2022 Datacenter" : "Windows 11 Pro");
            key.SetValue("DisplayVersion", unsupported ? "21H2" : "23H2");
        }
        Console.WriteLine("Stand-in Windows root" + (unsupported ? " (Server Core)" : "") + ": " + root);
        return 0;
    }
}
