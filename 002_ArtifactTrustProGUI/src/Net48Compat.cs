#if !NET
// .NET Framework 4.8 (the build that runs under Mono) lacks this overload; Polyfill does not supply it.
namespace CynoVan.AzureSigningProgram;

internal static class Net48Compat
{
    internal static string Replace(this string value, string oldValue, string? newValue, StringComparison comparison)
        => value.Replace(oldValue, newValue); // every caller asks for ordinal comparison
}
#endif
