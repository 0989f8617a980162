using System.IO;

namespace CynoVan.AzureSigningProgram;

/// <summary>
/// Uninstall support: detects a running uninstall and removes every piece of sign-in state the
/// product keeps (its own Azure CLI session folder and the remembered Azure directory).
/// </summary>
internal static class AppSessionCleanup
{
    public static bool IsUninstallInProgress()
    {
        try
        {
            if (!Mutex.TryOpenExisting(Program.UninstallMutexName, out Mutex? mutex))
            {
                return false;
            }
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true; // It exists, owned by an elevated uninstaller.
        }
    }

    /// <summary>Deletes the product's sign-in state; throws when something could not be deleted.</summary>
    public static void RemoveAllProductSignInState()
    {
        RemoveSavedSession();
        string remembered = SigningWorkflow.RememberedDirectoryFile;
        if (File.Exists(remembered))
        {
            File.Delete(remembered);
        }
        if (File.Exists(remembered))
        {
            throw new IOException("The remembered Azure directory could not be deleted: " + remembered);
        }
    }

    internal static void RemoveSavedSession()
    {
        string session = SigningWorkflow.SessionDirectory;
        if (Directory.Exists(session))
        {
            Directory.Delete(session, recursive: true);
        }
        if (Directory.Exists(session))
        {
            throw new IOException("The saved Azure CLI session could not be deleted: " + session);
        }
    }
}
