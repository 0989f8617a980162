// Stand-in for SignTool with the Artifact Signing dlib (signtool.exe) and for PowerShell's Get-AuthenticodeSignature
// (powershell.exe). A stand-in signature is a block appended to the file: a marker line, then one JSON line naming
// signer, issuer, thumbprint, serial, validity, timestamp and the SHA-256 of the content before the block.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using static CynoVan.StandInWindows.AzureCli;
using static CynoVan.StandInWindows.Json;
using static CynoVan.StandInWindows.Program;

namespace CynoVan.StandInWindows;

internal static class Signing
{
    private const string Marker = "\n#STANDIN-AUTHENTICODE-SIGNATURE#\n";
    private static readonly string[] Fields = { "Publisher", "Issuer", "Thumbprint", "SerialNumber", "NotBefore", "NotAfter",
        "TimestampAuthority", "TimestampIssuer", "TimestampThumbprint", "TimestampSerialNumber", "TimestampNotBefore", "TimestampNotAfter" };

    private static string Hash(byte[] bytes, int count)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes, 0, count)).Replace("-", "");
    }

    private static string Derived(string text, int length)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        return Hash(bytes, bytes.Length).Substring(0, length);
    }

    private static int Error(string message) => Fail(1, "SignTool Error: " + message);

    private static string Iso(DateTimeOffset time) => time.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    private static string Shown(string iso) =>
        DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture).LocalDateTime.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);

    // The file's stand-in signature (null when unsigned), whether the content still matches it, the content's hash.
    private static (JsonObject? Signature, bool Matches, string Hash) Read(string path)
    {
        byte[] all = File.ReadAllBytes(path);
        byte[] marker = Encoding.ASCII.GetBytes(Marker);
        for (int at = all.Length - marker.Length; at >= Math.Max(0, all.Length - 65536); at--)
        {
            int k = 0;
            while (k < marker.Length && all[at + k] == marker[k]) k++;
            if (k < marker.Length) continue;
            try
            {
                var signature = (JsonObject)Parse(Encoding.UTF8.GetString(all, at + k, all.Length - at - k))!;
                string hash = Hash(all, at);
                return (signature, signature.Str("ContentSha256") == hash, hash);
            }
            catch (Exception)
            {
                // not a signature block after all: keep looking
            }
        }
        return (null, false, Hash(all, all.Length));
    }

    public static int SignTool(string[] args)
    {
        string verb = args.FirstOrDefault()?.ToLowerInvariant() ?? "";
        string file = WinPath(args.LastOrDefault() ?? "");
        // Of signtool's commands only sign and verify exist here. Only the last argument is
        // treated as a file, whereas signtool takes several files per call.
        if (verb is not ("sign" or "verify") || args.Length < 2) return Error("the stand-in knows sign and verify only.");
        if (!File.Exists(file)) return Error("File not found: " + file);
        var (signature, matches, hash) = Read(file);
        return verb == "sign" ? Sign(args, file, signature != null) : Verify(file, signature, matches, hash);
    }

    private static int Sign(string[] args, string file, bool signed)
    {
        string? dlib = Opt(args, "/dlib")?.Replace('\\', '/'), metadataPath = Opt(args, "/dmdf")?.Replace('\\', '/'), timestampUrl = Opt(args, "/tr");
        if (dlib == null || !File.Exists(dlib)) return Error("cannot load the signing library " + dlib);
        if (metadataPath == null || !File.Exists(metadataPath)) return Error("metadata file not found: " + metadataPath);
        if (Session() == null) return Error("AzureCliCredential: Please run 'az login' to set up an account.");
        var metadata = ParseFile(metadataPath);
        string? accountName = metadata.Str("CodeSigningAccountName"), profileName = metadata.Str("CertificateProfileName");
        var match = Accounts().FirstOrDefault(p => Same(p.Account.Str("name"), accountName)
            && Same(p.Account.Str("accountUri")?.TrimEnd('/'), metadata.Str("Endpoint")?.TrimEnd('/')));
        var profile = match.Account?.ObjectsAt("profiles").FirstOrDefault(p => Same(p.Str("name"), profileName) && p.Str("status") == "Active");
        if (match.Account == null) return Error("no Artifact Signing account '" + accountName + "' at " + metadata.Str("Endpoint"));
        if (profile == null) return Error("no active certificate profile '" + profileName + "' in account " + accountName);
        if (signed) return Error(file + " already holds a signature.");
        // No timestamp server is contacted, so any absolute URL passes.
        if (timestampUrl != null && !Uri.IsWellFormedUriString(timestampUrl, UriKind.Absolute)) return Error("The timestamp server could not be reached.");

        DateTimeOffset now = DateTimeOffset.Now;
        string subject = profile.Str("subjectName")!, key = accountName + "/" + profileName + "/" + subject + now.Ticks;
        byte[] content = File.ReadAllBytes(file);
        var block = Obj("ContentSha256", Hash(content, content.Length), "Description", Opt(args, "/d"),
            "Publisher", subject, "Issuer", "CN=Stand-in ID Verified CS EOC CA 01, O=Stand-in Certificate Authority, C=US",
            "Thumbprint", Derived("thumbprint " + subject, 40), "SerialNumber", Derived("serial " + key, 32),
            "NotBefore", Iso(now.AddMinutes(-5)), "NotAfter", Iso(now.AddDays(3)));
        if (timestampUrl != null)
        {
            string authority = "CN=Stand-in RFC 3161 Timestamp Authority (" + new Uri(timestampUrl).Host + ")";
            block["TimestampTime"] = Iso(now);
            block["TimestampAuthority"] = authority;
            block["TimestampIssuer"] = "CN=Stand-in RFC 3161 Timestamp Root, O=Stand-in Certificate Authority, C=US";
            block["TimestampThumbprint"] = Derived("thumbprint " + authority, 40);
            block["TimestampSerialNumber"] = Derived("timestamp serial " + key, 32);
            block["TimestampNotBefore"] = Iso(now.AddYears(-1));
            block["TimestampNotAfter"] = Iso(now.AddYears(5));
        }
        using (var stream = new FileStream(file, FileMode.Append))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Marker + Write(block) + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }
        Console.WriteLine("The following certificate was selected:\n    Issued to: " + subject + "\n    SHA1 hash: " + block.Str("Thumbprint") +
            "\nSuccessfully signed: " + file);
        return 0;
    }

    private static int Verify(string file, JsonObject? signature, bool matches, string hash)
    {
        Console.WriteLine("Verifying: " + file);
        // Options such as /pa or /v are ignored. signtool verify without /pa checks against the
        // driver signing policy instead.
        if (signature == null) return Error("No signature found.");
        if (!matches) return Error("WinVerifyTrust returned error: 0x80096010\n\tThe digital signature of the object did not verify.");
        Console.WriteLine("Hash of file (sha256): " + hash + "\nSigning Certificate Chain:\n    Issued to: " + signature.Str("Publisher"));
        if (signature.Str("TimestampTime") is not { } time) return Error("The signature is not timestamped.");
        Console.WriteLine("The signature is timestamped: " + Shown(time) + "\nTimestamp Verified by:\n    Issued to: " + signature.Str("TimestampAuthority") +
            "\nSuccessfully verified: " + file);
        return 0;
    }

    // powershell.exe … -Command "<script: Get-AuthenticodeSignature -LiteralPath $env:ZENRITRO_AUTHENTICODE_PATH … ConvertTo-Json>"
    public static int PowerShell(string[] args)
    {
        // The script is not run: its text only has to mention Get-AuthenticodeSignature, and the
        // path is read straight from ZENRITRO_AUTHENTICODE_PATH.
        if (Opt(args, "-Command")?.Contains("Get-AuthenticodeSignature") != true) return Fail(1, "The stand-in answers Get-AuthenticodeSignature only.");
        string path = WinPath(Env("ZENRITRO_AUTHENTICODE_PATH") ?? "");
        if (!File.Exists(path)) return Fail(1, "Get-AuthenticodeSignature : Cannot find path '" + path + "' because it does not exist.");
        var (signature, matches, _) = Read(path);
        var result = signature == null ? Obj("Status", "NotSigned", "StatusMessage", "The file " + path + " is not digitally signed.")
            : matches ? Obj("Status", "Valid", "StatusMessage", "Signature verified.")
            : Obj("Status", "HashMismatch", "StatusMessage", "The hash of the file " + path + " does not match the hash stored in the digital signature.");
        foreach (string field in Fields) result[field] = signature.Str(field);
        Console.WriteLine(Write(result));
        return 0;
    }
}
