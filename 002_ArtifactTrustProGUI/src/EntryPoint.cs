using System.IO;
using System.Security.Principal;
using System.Text;

namespace CynoVan.AzureSigningProgram;

internal static class Program
{
    private const string ProductName = "CynoVan ArtifactTrust Pro GUI";
    private const string InstanceMutexName = "Global\\CynoVan-Azure-Signing-Program-5F16685C";
    internal const string UninstallMutexName = "Global\\CynoVan-Azure-Signing-Program-Uninstall-5F16685C";
    private static bool _startupProbe;
    private static bool _fatalUiException;

    [STAThread]
    private static int Main(string[] args)
    {
        bool uninstallCleanupMode = args.Length == 1 &&
            args[0].Equals("--uninstall-cleanup", StringComparison.OrdinalIgnoreCase);
        if (!uninstallCleanupMode &&
            args.Any(argument => argument.Equals(
                "--uninstall-cleanup", StringComparison.OrdinalIgnoreCase)))
        {
            return 64; // Never pass a cleanup selector into the signing workflow.
        }
        _startupProbe = args.Length == 1 &&
            args[0].Equals("--startup-probe", StringComparison.OrdinalIgnoreCase);
        Mutex? mutex = null;
        MainForm? activeForm = null;
        bool ownsMutex = false;
        try
        {
            if (!uninstallCleanupMode && AppSessionCleanup.IsUninstallInProgress())
            {
                return ShowUninstallInProgress();
            }
            mutex = new Mutex(false, InstanceMutexName);
            try
            {
                ownsMutex = mutex.WaitOne(TimeSpan.Zero, false);
            }
            catch (AbandonedMutexException)
            {
                ownsMutex = true;
            }
            if (!ownsMutex)
            {
                if (!_startupProbe && !uninstallCleanupMode)
                {
                    MessageBox.Show(
                        "The signing program is already open. Return to its existing window to continue.",
                        ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return 3;
            }

            if (!IsAdministrator())
            {
                Exception exception = new InvalidOperationException(
                    "Windows did not grant Administrator access. This package must contain a requireAdministrator application manifest.");
                string? logPath = WriteStartupDiagnostic("Administrator access check failed", exception);
                if (!_startupProbe && !uninstallCleanupMode)
                {
                    ShowStartupFailure(exception, logPath);
                }
                return 4;
            }
            if (!uninstallCleanupMode && AppSessionCleanup.IsUninstallInProgress())
            {
                return ShowUninstallInProgress();
            }
            if (uninstallCleanupMode)
            {
                using Mutex uninstallMutex = new(false, UninstallMutexName);
                AppSessionCleanup.RemoveAllProductSignInState();
                return 0;
            }

#if NET
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#else
            // Application.SetHighDpiMode is not in Mono's Windows Forms (96 DPI there).
#endif
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(
                UnhandledExceptionMode.CatchException);
            if (_startupProbe)
            {
                PrivacyAgreement.RunDeterministicSelfTests();
                PrivacyAgreement.RunUiLayoutProbe();
            }
            else if (!PrivacyAgreement.EnsureAccepted())
            {
                return 2;
            }
            SigningWorkflow.RunDeterministicSelfTests();

            Application.ThreadException += (_, eventArgs) =>
            {
                _fatalUiException = true;
                string? logPath = WriteStartupDiagnostic("Windows Forms thread exception", eventArgs.Exception);
                if (!_startupProbe)
                {
                    ShowStartupFailure(eventArgs.Exception, logPath);
                }
                if (activeForm is not null && !activeForm.IsDisposed)
                {
                    activeForm.RequestFatalClose();
                }
                else
                {
                    Application.Exit();
                }
            };
            AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            {
                Exception exception = eventArgs.ExceptionObject as Exception
                    ?? new Exception(eventArgs.ExceptionObject?.ToString() ?? "Unknown unhandled exception");
                WriteStartupDiagnostic("Unhandled application exception", exception);
            };
            TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
            {
                WriteStartupDiagnostic("Unobserved background task exception", eventArgs.Exception);
                eventArgs.SetObserved();
            };

            using SigningWorkflow workflow = new(_startupProbe);
            using MainForm form = new(workflow, startupProbe: _startupProbe);
            activeForm = form;
            if (_startupProbe)
            {
                form.Opacity = 0;
                form.ShowInTaskbar = false;
                using System.Windows.Forms.Timer probeTimer = new() { Interval = 250 };
                using System.Windows.Forms.Timer probeWatchdog = new() { Interval = 15_000 };
                probeTimer.Tick += (_, _) =>
                {
                    probeTimer.Stop();
                    form.Close();
                };
                probeWatchdog.Tick += (_, _) =>
                {
                    probeWatchdog.Stop();
                    _fatalUiException = true;
                    WriteStartupDiagnostic(
                        "Startup probe timed out",
                        new TimeoutException("The non-mutating startup probe exceeded 15 seconds."));
                    form.RequestFatalClose();
                };
                form.Shown += async (_, _) =>
                {
                    try
                    {
                        using CancellationTokenSource probeCts = new(TimeSpan.FromSeconds(10));
                        await form.RunNonMutatingReadinessProbeAsync(probeCts.Token);
                    }
                    catch (Exception exception)
                    {
                        _fatalUiException = true;
                        WriteStartupDiagnostic(
                            "Non-mutating readiness startup probe failed", exception);
                    }
                    finally
                    {
                        probeTimer.Start();
                    }
                };
                probeWatchdog.Start();
                Application.Run(form);
                probeWatchdog.Stop();
                return _fatalUiException ? 1 : 0;
            }
            Application.Run(form);
            return _fatalUiException ? 1 : 0;
        }
        catch (Exception exception)
        {
            string? logPath = WriteStartupDiagnostic(
                uninstallCleanupMode
                    ? "Uninstall account cleanup failed; uninstall must stop"
                    : "Fatal startup failure",
                exception);
            if (!_startupProbe && !uninstallCleanupMode)
            {
                ShowStartupFailure(exception, logPath);
            }
            return uninstallCleanupMode ? 10 : 1;
        }
        finally
        {
            if (ownsMutex)
            {
                try
                {
                    mutex?.ReleaseMutex();
                }
                catch
                {
                }
            }
            mutex?.Dispose();
        }
    }

    private static int ShowUninstallInProgress()
    {
        if (!_startupProbe)
        {
            MessageBox.Show(
                "Uninstall is in progress. Wait for it to finish before opening the signing program.",
                ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        return 5;
    }

    private static bool IsAdministrator()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    private static void ShowStartupFailure(Exception exception, string? logPath)
    {
        string logDetails = string.IsNullOrWhiteSpace(logPath)
            ? string.Empty
            : $"{Environment.NewLine}{Environment.NewLine}Diagnostic log:{Environment.NewLine}{logPath}";
        try
        {
            MessageBox.Show(
                "The signing program could not start safely." + Environment.NewLine + exception.Message + logDetails,
                ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
        }
    }

    private static string? WriteStartupDiagnostic(string stage, Exception exception)
    {
        try
        {
            string temporaryRoot = SigningWorkflow.GetValidatedWindowsTemporaryRoot();
            foreach (string oldLog in Directory.EnumerateFiles(
                temporaryRoot, "ZENRITRO-AzureSigning-Startup-*.log", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(oldLog) < DateTime.UtcNow.AddDays(-7))
                    {
                        File.Delete(oldLog);
                    }
                }
                catch
                {
                }
            }

            string logPath = Path.Combine(
                temporaryRoot,
                $"ZENRITRO-AzureSigning-Startup-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            string content = new StringBuilder()
                .AppendLine(ProductName)
                .AppendLine($"UTC time: {DateTime.UtcNow:O}")
                .AppendLine($"Stage: {stage}")
                .AppendLine($"Process: {Environment.ProcessPath}")
                .AppendLine($"Windows: {Environment.OSVersion}")
                .AppendLine($"64-bit OS/process: {Environment.Is64BitOperatingSystem}/{Environment.Is64BitProcess}")
                .AppendLine()
                .AppendLine(exception.ToString())
                .ToString();
            File.WriteAllText(logPath, content, new UTF8Encoding(false));
            return logPath;
        }
        catch
        {
            return null;
        }
    }
}
