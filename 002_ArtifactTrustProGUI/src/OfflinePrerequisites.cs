using System.Reflection;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace CynoVan.AzureSigningProgram;

internal sealed record SigningResult(
    string FilePath,
    long FileSize,
    string Sha256Before,
    string Sha256After,
    string? BackupPath,
    string? BackupSha256,
    string SignatureStatus,
    string? Publisher,
    string? Issuer,
    DateTimeOffset? SignedAt,
    DateTimeOffset? TimestampedAt,
    string? TimestampAuthority,
    string ReportPath,
    string CorrelationId,
    string? ReportError = null);

internal sealed record WorkflowProgress(
    int Percent,
    string Stage,
    string Detail,
    bool IsImportant = false);

internal sealed class WorkflowException : Exception
{
    public WorkflowException(string message, string? diagnostic = null, Exception? inner = null)
        : base(message, inner)
    {
        Diagnostic = diagnostic;
    }

    public string? Diagnostic { get; }
}

internal static class OfflinePrerequisites
{
    private const string CatalogResource = "IxnoVio.OfflinePayloads.catalog.json";
    private const string ResourcePrefix = "IxnoVio.OfflinePayloads.";
    internal static readonly string[] RequiredPackageIds =
    [
        "azure-cli",
        "dotnet8",
        "vcredist",
        "artifact-tools",
        "windows-sdk",
        "artifact-extension"
    ];

    internal static async Task<ExtractedOfflinePackage> ExtractAsync(
        string packageId,
        string protectedDirectory,
        IProgress<WorkflowProgress> progress,
        CancellationToken cancellationToken)
    {
        var assembly = typeof(OfflinePrerequisites).Assembly;
        var catalog = ReadCatalog(assembly);
        var package = catalog.Packages.SingleOrDefault(item => item.Id == packageId)
            ?? throw new WorkflowException(
                "This release does not contain the required offline prerequisite.",
                packageId);

        var root = Path.GetFullPath(protectedDirectory);
        EnsureNoReparsePoints(root);
        var rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var handles = new List<FileStream>();
        try
        {
            long copied = 0;
            long total = package.Files.Sum(file => file.Length);
            foreach (var file in package.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = ResolveSafePath(rootPrefix, file.Path);
                var parent = Path.GetDirectoryName(target)!;
                Directory.CreateDirectory(parent);
                EnsureNoReparsePoints(parent);

#if NET
                await using var source = assembly.GetManifestResourceStream(file.ResourceName)
#else
                using var source = assembly.GetManifestResourceStream(file.ResourceName)
#endif
                    ?? throw new WorkflowException(
                        "A bundled prerequisite resource is missing.", file.ResourceName);
#if NET
                await using (var destination = new FileStream(
#else
                using (var destination = new FileStream(
#endif
                    target,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    131072,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[131072];
                    long fileLength = 0;
                    while (true)
                    {
                        int count = await source.ReadAsync(buffer, cancellationToken);
                        if (count == 0) break;
                        fileLength += count;
                        if (fileLength > file.Length)
                        {
                            throw new WorkflowException(
                                "A bundled prerequisite exceeded its recorded size. Setup stopped safely.",
                                file.Path);
                        }
                        await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                        hasher.AppendData(buffer, 0, count);
                        copied += count;
                        progress.Report(new WorkflowProgress(
                            10 + (int)((copied * 35) / total),
                            "Preparing bundled Microsoft components",
                            $"{copied / 1024 / 1024:N0} MB verified locally"));
                    }
                    string actual = Convert.ToHexString(hasher.GetHashAndReset());
                    if (fileLength != file.Length ||
                        !actual.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new WorkflowException(
                            "A bundled prerequisite failed its SHA-256 integrity check. Setup stopped safely.",
                            file.Path);
                    }
                    await destination.FlushAsync(cancellationToken);
                    destination.Flush(true);
                }

                var handle = new FileStream(
                    target,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    131072,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                handles.Add(handle);
                string locked = Convert.ToHexString(await SHA256.HashDataAsync(handle, cancellationToken));
                handle.Position = 0;
                if (handle.Length != file.Length ||
                    !locked.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new WorkflowException(
                        "A bundled prerequisite changed before it could be locked. Setup stopped safely.",
                        file.Path);
                }
            }
            return new ExtractedOfflinePackage(
                ResolveSafePath(rootPrefix, package.EntryPoint),
                handles);
        }
        catch
        {
            foreach (var handle in handles) handle.Dispose();
            throw;
        }
    }

    private static PayloadCatalog ReadCatalog(Assembly assembly)
    {
        using var stream = assembly.GetManifestResourceStream(CatalogResource)
            ?? throw new WorkflowException(
                "This application was built without its bundled prerequisite catalog.",
                "Rebuild with BUILD NOW. Prerequisites are collected on the build computer and embedded before release.");
        if (stream.Length <= 0 || stream.Length > 4 * 1024 * 1024)
            throw new WorkflowException("The bundled prerequisite catalog is invalid.");
        PayloadCatalog? catalog;
        try
        {
            catalog = JsonSerializer.Deserialize<PayloadCatalog>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException ex)
        {
            throw new WorkflowException("The bundled prerequisite catalog could not be read.", ex.Message, ex);
        }
        if (catalog?.SchemaVersion != 1 ||
            catalog.Packages is null ||
            catalog.Packages.Length != RequiredPackageIds.Length ||
            !catalog.Packages.Select(package => package.Id).OrderBy(id => id, StringComparer.Ordinal)
                .SequenceEqual(RequiredPackageIds.OrderBy(id => id, StringComparer.Ordinal)))
        {
            throw new WorkflowException("The bundled prerequisite catalog does not contain the complete release payload.");
        }
        var resources = new HashSet<string>(StringComparer.Ordinal);
        foreach (var package in catalog.Packages)
        {
            if (package.Files is null || package.Files.Length == 0 || package.Files.Length > 10_000)
                throw new WorkflowException("A bundled prerequisite package has no valid files.", package.Id);
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in package.Files)
            {
                ValidateRelativePath(file.Path);
                if (!paths.Add(file.Path) ||
                    file.Length <= 0 || file.Length > 2L * 1024 * 1024 * 1024 ||
                    file.Sha256 is null || file.Sha256.Length != 64 ||
                    !file.Sha256.All(Uri.IsHexDigit) ||
                    file.ResourceName is null ||
                    !file.ResourceName.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                    !resources.Add(file.ResourceName))
                {
                    throw new WorkflowException("A bundled prerequisite file record is invalid.", file.Path);
                }
            }
            ValidateRelativePath(package.EntryPoint);
            if (!paths.Contains(package.EntryPoint))
                throw new WorkflowException("A bundled prerequisite entry point is not included in the verified files.", package.Id);
        }
        return catalog;
    }

    private static string ResolveSafePath(string rootPrefix, string relativePath)
    {
        ValidateRelativePath(relativePath);
        var combined = Path.GetFullPath(Path.Combine(
            rootPrefix,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new WorkflowException("A bundled prerequisite path is outside its protected extraction directory.");
        return combined;
    }

    private static void ValidateRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            Path.IsPathRooted(value) ||
            value.Contains('\\') ||
            value.Contains(':') ||
            value.Split('/').Any(segment =>
                segment.Length == 0 ||
                segment is "." or ".." ||
                segment.EndsWith(' ') || segment.EndsWith('.') ||
                segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new WorkflowException("A bundled prerequisite contains an unsafe relative path.");
        }
    }

    private static void EnsureNoReparsePoints(string directory)
    {
        var current = new DirectoryInfo(directory);
        while (current is not null)
        {
            if (current.Exists &&
                (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new WorkflowException(
                    "Bundled prerequisites cannot be extracted through a reparse point.",
                    current.FullName);
            }
            current = current.Parent;
        }
    }

    private sealed class PayloadCatalog
    {
        public int SchemaVersion { get; set; }
        public PayloadPackage[] Packages { get; set; } = [];
    }

    private sealed class PayloadPackage
    {
        public string Id { get; set; } = "";
        public string EntryPoint { get; set; } = "";
        public PayloadFile[] Files { get; set; } = [];
    }

    private sealed class PayloadFile
    {
        public string Path { get; set; } = "";
        public string ResourceName { get; set; } = "";
        public long Length { get; set; }
        public string Sha256 { get; set; } = "";
    }
}

internal sealed class ExtractedOfflinePackage(
    string entryPoint,
    IReadOnlyList<FileStream> handles) : IDisposable
{
    public string EntryPoint { get; } = entryPoint;

    public void Dispose()
    {
        foreach (var handle in handles) handle.Dispose();
    }
}
