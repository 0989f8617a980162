/*
 * Defines status enums; BatchFileStatus distinguishes files that were canceled from files that
 * were never attempted.
 */
namespace CynoVan.AzureSigningProgram;

internal enum CheckState
{
    Pending,
    Checking,
    Ready,
    Missing,
    Installing,
    RestartRequired,
    Failed
}

internal enum BatchFileStatus
{
    Signed,
    Failed,
    Canceled,
    NotAttempted
}
