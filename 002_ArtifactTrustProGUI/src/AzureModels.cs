/*
 * Immutable records hold Azure subscriptions, signing accounts, certificate profiles, discovery
 * results and the inputs for one signing request.
 */
namespace CynoVan.AzureSigningProgram;

internal sealed record AzureSubscription(string Id, string Name, string TenantId)
{
    /// <summary>
    /// Replaces the record's generated ToString, which prints every member, so any formatting of
    /// the record shows just Name.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed record SigningAccount(string Name, string ResourceGroup, string Location, string Endpoint, string ResourceId)
{
    public override string ToString() => Name;
}

/// <summary>
/// ProfileType is "PublicTrust" when the caller omits it.
/// </summary>
internal sealed record CertificateProfile(string Name, string Status, string Subject, string ResourceId, string ProfileType = "PublicTrust")
{
    public override string ToString() => Name;
}

/// <summary>
/// Every member may be null, so each must be checked before use.
/// </summary>
internal sealed record ManualSigningResource(string? Endpoint, string? AccountName, string? CertificateProfileName);

internal sealed record AzureDiscoveryResult(
    IReadOnlyList<AzureSubscription> Subscriptions,
    IReadOnlyList<SigningAccount> Accounts,
    IReadOnlyList<CertificateProfile> Profiles);

/// <summary>
/// CreatePdfReport is true unless the caller passes false.
/// </summary>
internal sealed record SigningRequest(
    string FilePath,
    AzureSubscription Subscription,
    SigningAccount Account,
    CertificateProfile Profile,
    string TimestampUrl,
    string Description,
    bool CreatePdfReport = true);
