// Stand-in Windows host: one console program that plays, by the file name it is started under, the Windows
// programs the products start (cmd.exe, msiexec.exe, powershell.exe, explorer.exe, az.cmd, signtool.exe and the
// offline installers winsdksetup.exe, dotnet-runtime-8-win-x64.exe, VC_redist.x64.exe). None is the real program:
// each does the real work on files, the stand-in registry and the stand-in Azure data under the root $SystemRoot.
// `mono StandInWindows.exe --layout <R> [--unsupported-windows]` lays out a fresh stand-in Windows root.
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace CynoVan.StandInWindows;

internal static class Program
{
    internal static string Self => typeof(Program).Assembly.Location;

    internal static string Root =>
        Env("SystemRoot") ?? throw new InvalidOperationException("SystemRoot is not set: it must name the stand-in Windows root.");

    internal static string? Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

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

    internal static int Run(string role, string[] args) => role switch
    {
        "cmd.exe" => Cmd(args),
        "msiexec.exe" => MsiExec(args),
        "winsdksetup.exe" => Installer("windows-sdk", args, "/features OptionId.SigningTools /q /norestart",
            args.Contains("OptionId.SigningTools", StringComparer.OrdinalIgnoreCase) && HasAny(args, "/q", "/quiet") && HasAny(args, "/norestart"),
            () => CopySelf(Path.Combine(Root, "Windows Kits", "10", "bin", "10.0.26100.0", "x64", "signtool.exe"))),
        "dotnet-runtime-8-win-x64.exe" => Installer("dotnet8", args, "/install /quiet /norestart", ExeSilent(args),
            () => File.WriteAllText(Path.Combine(Directory.CreateDirectory(
                Path.Combine(Root, "dotnet", "shared", "Microsoft.NETCore.App", "8.0.11")).FullName, "stand-in-runtime.txt"), "Stand-in .NET 8 runtime\n")),
        "vc_redist.x64.exe" => Installer("vcredist", args, "/install /quiet /norestart", ExeSilent(args), () =>
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64");
            key.SetValue("Installed", 1, RegistryValueKind.DWord);
        }),
        "az.cmd" => AzureCli.Run(args),
        "signtool.exe" => Signing.SignTool(args),
        "powershell.exe" => Signing.PowerShell(args),
        "explorer.exe" => ExplorerWindow.Show(args),
        _ => Fail(2, "StandInWindows: started as '" + role + "', which it does not play. Lay out a root with: mono StandInWindows.exe --layout <root> [--unsupported-windows]")
    };

    private static bool HasAny(string[] args, params string[] names) => args.Any(a => names.Contains(a, StringComparer.OrdinalIgnoreCase));

    private static bool ExeSilent(string[] args) => HasAny(args, "/install") && HasAny(args, "/quiet", "/q") && HasAny(args, "/norestart");

    private static void CopySelf(string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(Self, target, true);
    }

    // cmd.exe: `/d /s /c call "<tool>" "arg"…` (one argument holding the command line, cmd quoting with doubled
    // inner quotes) or 001's `/c "<dir>\winsdksetup.exe" args…` (already split). Runs the tool, returns its exit code.
    private static int Cmd(string[] args)
    {
        int c = Array.FindIndex(args, a => a.Equals("/c", StringComparison.OrdinalIgnoreCase));
        if (c < 0) return Fail(1, "The stand-in cmd.exe only runs `cmd /c <command>`.");
        string[] rest = args.Skip(c + 1).ToArray();
        List<string> words = rest.Length == 1 ? SplitCommandLine(rest[0], args.Take(c).Contains("/s", StringComparer.OrdinalIgnoreCase)) : rest.ToList();
        if (words.Count > 0 && words[0].Equals("call", StringComparison.OrdinalIgnoreCase)) words.RemoveAt(0);
        if (words.Count == 0) return 0;
        string tool = Path.GetFullPath(WinPath(words[0]));
        string[] toolArgs = words.Skip(1).ToArray();
        if (!File.Exists(tool))
        {
            return Fail(9009, "'" + words[0] + "' is not recognized as an internal or external command,\noperable program or batch file.");
        }
        // A copy of this host plays its role in this process: a cancel that kills cmd.exe then stops the tool too,
        // as killing the process tree does on Windows.
        if (File.ReadAllBytes(tool).SequenceEqual(File.ReadAllBytes(Self)))
        {
            return Run(Path.GetFileName(tool).ToLowerInvariant(), toolArgs);
        }
        var start = new ProcessStartInfo(tool, string.Join(" ", toolArgs.Select(QuoteForMono))) { UseShellExecute = false };
        using Process process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    private static List<string> SplitCommandLine(string line, bool stripOuterQuotes)
    {
        line = line.Trim();
        if (stripOuterQuotes && line.StartsWith("\"") && line.LastIndexOf('"') > 0)
        {
            int last = line.LastIndexOf('"');
            line = line.Substring(1, last - 1) + line.Substring(last + 1);
        }
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, started = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { word.Append('"'); i++; }
            else if (ch == '"') { quoted = !quoted; started = true; }
            else if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (started) words.Add(word.ToString());
                word.Clear();
                started = false;
            }
            else { word.Append(ch); started = true; }
        }
        if (started) words.Add(word.ToString());
        return words;
    }

    // Mono splits ProcessStartInfo.Arguments like a POSIX shell: in double quotes only \ " $ ` are escaped.
    private static string QuoteForMono(string arg)
    {
        var sb = new StringBuilder("\"");
        foreach (char ch in arg) sb.Append("\\\"$`".IndexOf(ch) >= 0 ? "\\" + ch : ch.ToString());
        return sb.Append('"').ToString();
    }

    // msiexec.exe /i <package.msi> /qn /norestart: the stand-in .msi is a text file "STANDIN-MSI product=<payload id>".
    private static int MsiExec(string[] args)
    {
        int i = Array.FindIndex(args, a => a.Equals("/i", StringComparison.OrdinalIgnoreCase));
        string? package = i >= 0 && i + 1 < args.Length ? WinPath(args[i + 1]) : null;
        if (package != null && !File.Exists(package)) return Fail(1619, "This installation package could not be opened: " + package);
        string content = package == null ? "" : File.ReadAllText(package).Trim();
        string product = content.StartsWith("STANDIN-MSI product=") ? content.Substring("STANDIN-MSI product=".Length) : "";
        bool silent = package != null && HasAny(args, "/qn", "/quiet") && HasAny(args, "/norestart");
        return product switch
        {
            "azure-cli" => Installer(product, args, "/i <msi> /qn /norestart", silent,
                () => CopySelf(Path.Combine(Root, "Microsoft SDKs", "Azure", "CLI2", "wbin", "az.cmd"))),
            "artifact-tools" => Installer(product, args, "/i <msi> /qn /norestart", silent, () =>
            {
                string bin = Directory.CreateDirectory(Path.Combine(Root, "Microsoft", "ArtifactSigningClientTools", "bin", "x64")).FullName;
                File.WriteAllText(Path.Combine(bin, "Azure.CodeSigning.Dlib.dll"), "Stand-in Artifact Signing dlib (the stand-in signtool.exe does its work)\n");
            }),
            _ => Fail(package == null ? 1603 : 1620, package == null
                ? "msiexec (stand-in): expected /i <package.msi> /qn /norestart"
                : "This installation package could not be opened (not a stand-in package): " + package)
        };
    }

    // Every offline installer: 1603 on wrong silent arguments; waits STANDIN_INSTALL_SECONDS (default 1);
    // STANDIN_INSTALLER_EXIT=<payload id>:<code> exits with that code without installing (3010 installs).
    private static int Installer(string payloadId, string[] args, string expected, bool argumentsOk, Action install)
    {
        if (!argumentsOk) return Fail(1603, payloadId + " installer (stand-in): wrong or missing silent arguments; expected " + expected);
        Thread.Sleep(TimeSpan.FromSeconds(double.TryParse(Env("STANDIN_INSTALL_SECONDS"), out double s) ? s : 1));
        int code = 0;
        foreach (string hook in (Env("STANDIN_INSTALLER_EXIT") ?? "").Split(';', ','))
        {
            string[] parts = hook.Split(':');
            if (parts.Length == 2 && parts[0].Trim() == payloadId) code = int.Parse(parts[1]);
        }
        if (code != 0 && code != 3010) return Fail(code, payloadId + " installer (stand-in): exits " + code + " as STANDIN_INSTALLER_EXIT asks; nothing installed.");
        try
        {
            install();
        }
        catch (Exception e)
        {
            return Fail(1603, payloadId + " installer (stand-in): " + e.Message);
        }
        Console.WriteLine(payloadId + " installed (stand-in)" + (code == 3010 ? "; a restart is required." : "."));
        return code;
    }

    // --layout <R>: a fresh stand-in root with only Windows itself present.
    private static int Layout(string rootArg, bool unsupported)
    {
        string root = Path.GetFullPath(rootArg);
        if (Directory.Exists(root))
        {
            bool standIn = File.Exists(Path.Combine(root, "azure-data.json")) || !Directory.EnumerateFileSystemEntries(root).Any();
            if (!standIn) return Fail(2, root + " exists and is not a stand-in root; not replacing it.");
            Directory.Delete(root, true);
        }
        Directory.CreateDirectory(Path.Combine(root, "Temp"));
        Directory.CreateDirectory(Path.Combine(root, "Users", "standin"));
        foreach (string target in new[] { "System32/cmd.exe", "System32/msiexec.exe", "System32/WindowsPowerShell/v1.0/powershell.exe", "explorer.exe" })
        {
            CopySelf(Path.Combine(root, target));
        }
        File.Copy(Path.Combine(Path.GetDirectoryName(Self)!, "azure-data.json"), Path.Combine(root, "azure-data.json"));
        // Mono keeps HKLM in $MONO_REGISTRY_PATH/LocalMachine and HKCU in $HOME/.mono/registry/CurrentUser; it
        // reads both variables on first registry use, so setting them here points this process at the new root.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "Registry"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "Users", "standin"));
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            key.SetValue("CurrentBuildNumber", "22631");
            key.SetValue("CurrentBuild", "22631");
            key.SetValue("InstallationType", unsupported ? "Server Core" : "Client");
            key.SetValue("ProductName", unsupported ? "Windows Server 2022 Datacenter" : "Windows 11 Pro");
            key.SetValue("DisplayVersion", unsupported ? "21H2" : "23H2");
        }
        Console.WriteLine("Stand-in Windows root laid out" + (unsupported ? " (unsupported: Server Core)" : "") + ": " + root);
        Console.WriteLine("  export SystemRoot=\"" + root + "\" HOME=\"" + root + "/Users/standin\" MONO_REGISTRY_PATH=\"" + root + "/Registry\"");
        return 0;
    }
}
