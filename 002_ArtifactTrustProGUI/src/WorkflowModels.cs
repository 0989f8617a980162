/*
 * Records holding an account identity, prerequisite check entries, and per-file and aggregate
 * batch outcomes.
 */
namespace CynoVan.AzureSigningProgram;

internal sealed record AzureIdentity(string DisplayName, string AccountName, string TenantId);

internal sealed record PrerequisiteCheck(
    string Id,
    string Name,
    string Description,
    CheckState State,
    string Detail,
    bool CanInstall,
    bool RestartRequired)
{
    /// <summary>
    /// Redeclaring the positional Detail as a settable property lets a check's detail text be
    /// changed in place, while the other members stay init-only.
    /// </summary>
    public string Detail { get; set; } = Detail;
}

/// <summary>
/// Sha256 and Error are nullable, so a result may carry neither.
/// </summary>
internal sealed record BatchFileResult(
    string FilePath,
    BatchFileStatus Status,
    string? Sha256,
    string? Error);

internal sealed record BatchSigningResult(
    IReadOnlyList<BatchFileResult> Files,
    int SignedCount,
    bool AllSucceeded,
    bool Canceled,
    string Summary);
