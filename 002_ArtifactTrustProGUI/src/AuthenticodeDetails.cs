using System.Text.Json.Serialization;

namespace CynoVan.AzureSigningProgram;

/// <summary>
/// Authenticode signer and timestamp details of a signed file.
/// </summary>
internal sealed record AuthenticodeDetails(
    string Status,
    string StatusMessage,
    string Publisher,
    string Issuer,
    string Thumbprint,
    string SerialNumber,
    DateTimeOffset? CertificateNotBefore,
    DateTimeOffset? CertificateNotAfter,
    string TimestampAuthority,
    string TimestampIssuer,
    string TimestampThumbprint,
    string TimestampSerialNumber,
    DateTimeOffset? TimestampNotBefore,
    DateTimeOffset? TimestampNotAfter);
