using System.Diagnostics;
using System.IO;
using System.Text;

namespace CynoVan.AzureSigningProgram;

internal sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError)
{
    public string CombinedOutput => string.Join(
        Environment.NewLine,
        new[] { StandardOutput.Trim(), StandardError.Trim() }.Where(value => value.Length > 0));
}

internal static class ProcessRunner
{
    private static void ApplyTrustedChildEnvironment(ProcessStartInfo startInfo)
    {
        foreach (string unsafeVariable in new[]
        {
            "COR_ENABLE_PROFILING", "COR_PROFILER", "COR_PROFILER_PATH",
            "CORECLR_ENABLE_PROFILING", "CORECLR_PROFILER", "CORECLR_PROFILER_PATH",
            "DOTNET_STARTUP_HOOKS", "DOTNET_ADDITIONAL_DEPS", "DOTNET_SHARED_STORE",
            "DOTNET_ROOT", "DOTNET_ROOT_X64",
            "PYTHONHOME", "PYTHONPATH", "PYTHONSTARTUP", "PYTHONUSERBASE",
            "PYTHONINSPECT", "PYTHONBREAKPOINT",
            "PSExecutionPolicyPreference", "__COMPAT_LAYER"
        })
        {
            startInfo.Environment.Remove(unsafeVariable);
        }

        string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string systemPath = Path.Combine(windowsPath, "System32");
        string trustedWorkingDirectory = GetTrustedWorkingDirectory(startInfo.FileName);
        startInfo.Environment["ComSpec"] = GetSystemCommandProcessorPath();
        startInfo.Environment["PYTHONNOUSERSITE"] = "1";
        startInfo.Environment["PSModulePath"] = Path.Combine(
            systemPath, "WindowsPowerShell", "v1.0", "Modules");
        startInfo.Environment["PSModuleAnalysisCachePath"] = Path.Combine(
            systemPath, "config", "systemprofile", "AppData", "Local",
            "Microsoft", "Windows", "PowerShell", "ZENRITRO-ModuleAnalysisCache");
        startInfo.Environment["PATH"] = string.Join(Path.PathSeparator, new[]
        {
            trustedWorkingDirectory, systemPath, windowsPath,
            Path.Combine(systemPath, "Wbem"),
            Path.Combine(systemPath, "WindowsPowerShell", "v1.0")
        }.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    public static async Task<ProcessResult> RunHiddenAsync(
        string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        using Process process = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                WorkingDirectory = GetTrustedWorkingDirectory(fileName),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            },
            EnableRaisingEvents = true
        };
        ApplyTrustedChildEnvironment(process.StartInfo);
        foreach (string argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }
        if (environment is not null)
        {
            foreach (KeyValuePair<string, string?> item in environment)
            {
                if (item.Value is null)
                {
                    process.StartInfo.Environment.Remove(item.Key);
                }
                else
                {
                    process.StartInfo.Environment[item.Key] = item.Value;
                }
            }
        }
        if (!process.Start())
        {
            throw new WorkflowException("Windows could not start " + Path.GetFileName(fileName) + ".");
        }
        process.StandardInput.Close();
        Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        Task<string> stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }

            try
            {
                await process.WaitForExitAsync(CancellationToken.None);
            }
            catch
            {
            }

            throw;
        }

        int exitCode = process.ExitCode;
        string standardOutput = await stdoutTask;
        string standardError = await stderrTask;
        return new ProcessResult(exitCode, standardOutput, standardError);
    }

    public static async Task<ProcessResult> RunStreamingHiddenAsync(
        string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken,
        Action<string> onLine, IReadOnlyDictionary<string, string>? environment = null)
    {
        string processFileName = fileName;
        string[] actualArguments = arguments.ToArray();
        string commandLine = "";
        if (processFileName.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
            processFileName.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
        {
            string command = "call " + QuoteForCommandPrompt(fileName) + " " +
                string.Join(" ", actualArguments.Select(QuoteForCommandPrompt));
            processFileName = GetSystemCommandProcessorPath();
#if NET
            commandLine = "/d /s /c \"" + command + "\""; // cmd.exe reads its command line as written: no backslash escaping
            actualArguments = [];
#else // Mono splits a command line like a POSIX shell: cmd.exe gets this list
            actualArguments = new[] { "/d", "/s", "/c", command };
#endif
        }

        using Process process = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = processFileName,
                Arguments = commandLine,
                WorkingDirectory = GetTrustedWorkingDirectory(processFileName),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            }
        };
        ApplyTrustedChildEnvironment(process.StartInfo);
        foreach (string argument in actualArguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }
        if (environment is not null)
        {
            foreach (KeyValuePair<string, string?> item in environment)
            {
                if (item.Value is null)
                {
                    process.StartInfo.Environment.Remove(item.Key);
                }
                else
                {
                    process.StartInfo.Environment[item.Key] = item.Value;
                }
            }
        }
        StringBuilder stdout = new();
        StringBuilder stderr = new();
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        int openStreams = 2;
        void onStreamLine(DataReceivedEventArgs args, StringBuilder target)
        {
            if (args.Data is null)
            {
                if (Interlocked.Decrement(ref openStreams) == 0)
                {
                    completion.TrySetResult();
                }
                return;
            }

            lock (target)
            {
                target.AppendLine(args.Data);
            }
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                onLine(args.Data.Trim());
            }
        }

        process.OutputDataReceived += (_, args) => onStreamLine(args, stdout);
        process.ErrorDataReceived += (_, args) => onStreamLine(args, stderr);
        if (!process.Start())
        {
            throw new WorkflowException("Windows could not start Microsoft sign-in.");
        }
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancellationToken);
            await completion.Task.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }
        return new ProcessResult(process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    public static async Task<int> RunInstallerAsync(
        string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using Process process = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                WorkingDirectory = GetTrustedWorkingDirectory(fileName),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            }
        };
        ApplyTrustedChildEnvironment(process.StartInfo);
        foreach (string argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (!process.Start())
        {
            return -1;
        }
        await process.WaitForExitAsync(CancellationToken.None);
        return process.ExitCode;
    }

    public static string GetSystemCommandProcessorPath()
    {
        string path = Path.GetFullPath(Path.Combine( // full path: Mono resolves a relative program against its working directory
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "cmd.exe"));
        if (!File.Exists(path))
        {
            throw new WorkflowException(
                "The trusted Windows command processor could not be found at its system path.",
                diagnostic: path);
        }
        return path;
    }

    private static string GetTrustedWorkingDirectory(string fileName)
    {
        return Path.GetDirectoryName(Path.GetFullPath(fileName))
            ?? throw new WorkflowException(
                "Windows could not resolve a trusted child-process working directory.",
                diagnostic: fileName);
    }

    private static string QuoteForCommandPrompt(string value)
    {
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
