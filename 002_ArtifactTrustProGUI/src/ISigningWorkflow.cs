/*
 * Declares the asynchronous operations a signing front end relies on: checking and installing
 * prerequisites, restoring or starting an Azure sign-in, signing out, discovering resources,
 * signing and opening a report. Sign-in returns an AzureIdentity, which discovery takes as input,
 * and the workflow is disposable.
 */
namespace CynoVan.AzureSigningProgram;

internal interface ISigningWorkflow : IDisposable
{
    Task<IReadOnlyList<PrerequisiteCheck>> CheckPrerequisitesAsync(CancellationToken cancellationToken);
    Task<PrerequisiteCheck> InstallPrerequisiteAsync(
        PrerequisiteCheck prerequisite,
        IProgress<WorkflowProgress> progress,
        CancellationToken cancellationToken);
    Task<AzureIdentity> TryRestoreSignInAsync(IProgress<WorkflowProgress> progress, CancellationToken cancellationToken);
    Task<AzureIdentity> SignInAsync(IProgress<WorkflowProgress> progress, CancellationToken cancellationToken);
    Task SignOutAsync(bool forgetRememberedDirectory, CancellationToken cancellationToken);
    /// <summary>
    /// Requires an AzureIdentity, like the one either sign-in method returns, together with a
    /// subscription id.
    /// </summary>
    Task<AzureDiscoveryResult> DiscoverAzureResourcesAsync(
        AzureIdentity identity,
        string subscriptionId,
        IProgress<WorkflowProgress> progress,
        CancellationToken cancellationToken);
    Task<SigningResult> SignAsync(
        SigningRequest request,
        IProgress<WorkflowProgress> progress,
        CancellationToken cancellationToken);
    Task OpenReportAsync(string reportPath);
}
