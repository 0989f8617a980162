// Stand-in for Microsoft SignTool (signtool.exe with the Artifact Signing dlib) and for PowerShell's
// Get-AuthenticodeSignature (powershell.exe). A stand-in signature is a block appended to the file: a marker line,
// then one JSON line naming signer, issuer, thumbprint, serial, validity, timestamp and the SHA-256 of the content before it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using static CynoVan.StandInWindows.Json;

namespace CynoVan.StandInWindows;

internal static class Signing
{
    private const string Marker = "\n#STANDIN-AUTHENTICODE-SIGNATURE#\n";
    private const string Issuer = "CN=Stand-in ID Verified CS EOC CA 01, O=Stand-in Certificate Authority, C=US";
    private const string TimestampIssuer = "CN=Stand-in RFC 3161 Timestamp Root, O=Stand-in Certificate Authority, C=US";

    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

    private static string Sha256(byte[] bytes, int count)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(bytes, 0, count));
    }

    private static string Derived(string text, int hexLength)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Substring(0, hexLength);
    }

    private static string Iso(DateTimeOffset time) => time.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    // Reads a file's stand-in signature: (signature or null, whether the content hash still matches).
    private static (Dictionary<string, object?>? Signature, bool HashMatches, string ContentHash) Read(string path)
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
                var signature = Parse(Encoding.UTF8.GetString(all, at + k, all.Length - at - k)) as Dictionary<string, object?>;
                string hash = Sha256(all, at);
                return (signature, Same(signature.Str("contentSha256"), hash), hash);
            }
            catch (Exception)
            {
                // not a signature block after all: keep looking
            }
        }
        return (null, false, Sha256(all, all.Length));
    }

    private static bool Same(string? a, string? b) => AzureCli.Same(a, b);

    private static string? Opt(string[] args, string name)
    {
        int i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    public static int SignTool(string[] args)
    {
        string verb = args.FirstOrDefault()?.ToLowerInvariant() ?? "";
        string file = Program.WinPath(args.LastOrDefault() ?? "");
        if ((verb != "sign" && verb != "verify") || args.Length < 2) return Program.Fail(1, "SignTool Error: the stand-in SignTool knows sign and verify only.");
        if (!File.Exists(file)) return Program.Fail(1, "SignTool Error: File not found: " + file);
        var (signature, hashMatches, contentHash) = Read(file);
        return verb == "sign" ? Sign(args, file, signature != null) : Verify(file, signature, hashMatches, contentHash);
    }

    private static int Sign(string[] args, string file, bool alreadySigned)
    {
        string? dlib = Opt(args, "/dlib"), metadataPath = Opt(args, "/dmdf"), timestampUrl = Opt(args, "/tr");
        if (dlib == null || !File.Exists(Program.WinPath(dlib))) return Program.Fail(1, "SignTool Error: An error occurred while attempting to load the signing library: " + dlib);
        if (metadataPath == null || !File.Exists(Program.WinPath(metadataPath))) return Program.Fail(1, "SignTool Error: The metadata file was not found: " + metadataPath);
        if (AzureCli.Session() == null) return Program.Fail(1, "SignTool Error: AzureCliCredential authentication failed: Please run 'az login' to set up an account.");
        var metadata = ParseFile(Program.WinPath(metadataPath));
        var match = AzureCli.Accounts().FirstOrDefault(p => Same(p.Account.Str("name"), metadata.Str("CodeSigningAccountName"))
            && Same(p.Account.Str("accountUri")?.TrimEnd('/'), metadata.Str("Endpoint")?.TrimEnd('/')));
        if (match.Account == null)
        {
            return Program.Fail(1, "SignTool Error: No Artifact Signing account '" + metadata.Str("CodeSigningAccountName") + "' at " + metadata.Str("Endpoint") + ".");
        }
        var profile = match.Account.A("profiles").FirstOrDefault(p => Same(p.Str("name"), metadata.Str("CertificateProfileName")) && p.Str("status") == "Active");
        if (profile == null) return Program.Fail(1, "SignTool Error: No active certificate profile '" + metadata.Str("CertificateProfileName") + "' in account " + match.Account.Str("name") + ".");
        if (alreadySigned) return Program.Fail(1, "SignTool Error: " + file + " already holds a signature; the stand-in signs unsigned files only.");
        if (timestampUrl != null && !Uri.IsWellFormedUriString(timestampUrl, UriKind.Absolute))
        {
            return Program.Fail(1, "SignTool Error: The specified timestamp server either could not be reached or returned an invalid response: " + timestampUrl);
        }

        DateTimeOffset now = DateTimeOffset.Now;
        string subject = profile.Str("subjectName")!;
        string key = match.Account.Str("name") + "/" + profile.Str("name") + "/" + subject;
        string authority = timestampUrl == null ? "" : "CN=Stand-in RFC 3161 Timestamp Authority (" + new Uri(timestampUrl).Host + ")";
        byte[] content = File.ReadAllBytes(file);
        var block = Obj("contentSha256", Sha256(content, content.Length), "publisher", subject, "issuer", Issuer,
            "thumbprint", Derived("thumbprint " + key, 40), "serialNumber", Derived("serial " + key + now.Ticks, 32),
            "notBefore", Iso(now.AddMinutes(-5)), "notAfter", Iso(now.AddDays(3)), "description", Opt(args, "/d"),
            "timestampUrl", timestampUrl, "timestampTime", timestampUrl == null ? null : Iso(now),
            "timestampAuthority", timestampUrl == null ? null : authority, "timestampIssuer", timestampUrl == null ? null : TimestampIssuer,
            "timestampThumbprint", timestampUrl == null ? null : Derived("thumbprint " + authority, 40),
            "timestampSerialNumber", timestampUrl == null ? null : Derived("serial " + authority + now.Ticks, 32),
            "timestampNotBefore", timestampUrl == null ? null : Iso(now.AddYears(-1)), "timestampNotAfter", timestampUrl == null ? null : Iso(now.AddYears(5)));
        using (var stream = new FileStream(file, FileMode.Append))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Marker + Write(block) + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }
        Console.WriteLine("The following certificate was selected:");
        Console.WriteLine("    Issued to: " + subject);
        Console.WriteLine("    Issued by: " + Issuer);
        Console.WriteLine("    Expires:   " + now.AddDays(3).LocalDateTime.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture));
        Console.WriteLine("    SHA1 hash: " + block.Str("thumbprint"));
        Console.WriteLine();
        Console.WriteLine("Done Adding Additional Store");
        Console.WriteLine("Successfully signed: " + file);
        Console.WriteLine();
        Console.WriteLine("Number of files successfully Signed: 1");
        Console.WriteLine("Number of warnings: 0");
        Console.WriteLine("Number of errors: 0");
        return 0;
    }

    private static int Verify(string file, Dictionary<string, object?>? signature, bool hashMatches, string contentHash)
    {
        Console.WriteLine("Verifying: " + file);
        if (signature == null) return Program.Fail(1, "SignTool Error: No signature found.\n\nNumber of errors: 1");
        if (!hashMatches)
        {
            return Program.Fail(1, "SignTool Error: WinVerifyTrust returned error: 0x80096010\n\tThe digital signature of the object did not verify.\n\nNumber of errors: 1");
        }
        Console.WriteLine("Signature Index: 0 (Primary Signature)");
        Console.WriteLine("Hash of file (sha256): " + contentHash);
        Console.WriteLine();
        Console.WriteLine("Signing Certificate Chain:");
        Console.WriteLine("    Issued to: " + signature.Str("publisher"));
        Console.WriteLine("    Issued by: " + signature.Str("issuer"));
        Console.WriteLine("    SHA1 hash: " + signature.Str("thumbprint"));
        if (signature.Str("timestampTime") is not { } time)
        {
            return Program.Fail(1, "SignTool Error: The signature is not timestamped.\n\nNumber of errors: 1");
        }
        Console.WriteLine();
        Console.WriteLine("The signature is timestamped: " +
            DateTimeOffset.Parse(time, CultureInfo.InvariantCulture).LocalDateTime.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture));
        Console.WriteLine("Timestamp Verified by:");
        Console.WriteLine("    Issued to: " + signature.Str("timestampAuthority"));
        Console.WriteLine("    Issued by: " + signature.Str("timestampIssuer"));
        Console.WriteLine();
        Console.WriteLine("Successfully verified: " + file);
        Console.WriteLine();
        Console.WriteLine("Number of files successfully Verified: 1");
        Console.WriteLine("Number of warnings: 0");
        Console.WriteLine("Number of errors: 0");
        return 0;
    }

    // powershell.exe … -Command "<script calling Get-AuthenticodeSignature -LiteralPath $env:ZENRITRO_AUTHENTICODE_PATH | ConvertTo-Json>"
    public static int PowerShell(string[] args)
    {
        string script = Opt(args, "-Command") ?? "";
        if (script.IndexOf("Get-AuthenticodeSignature", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return Program.Fail(1, "The stand-in powershell.exe answers Get-AuthenticodeSignature only.");
        }
        string path = Program.WinPath(Program.Env("ZENRITRO_AUTHENTICODE_PATH") ?? "");
        if (!File.Exists(path)) return Program.Fail(1, "Get-AuthenticodeSignature : Cannot find path '" + path + "' because it does not exist.");
        var (signature, hashMatches, _) = Read(path);
        string status = signature == null ? "NotSigned" : hashMatches ? "Valid" : "HashMismatch";
        string message = status switch
        {
            "Valid" => "Signature verified.",
            "HashMismatch" => "The contents of file " + path + " might have been changed by an unauthorized user or process, because the hash of the file does not match the hash stored in the digital signature.",
            _ => "The file " + path + " is not digitally signed."
        };
        Console.WriteLine(Write(Obj("Status", status, "StatusMessage", message,
            "Publisher", signature.Str("publisher"), "Issuer", signature.Str("issuer"), "Thumbprint", signature.Str("thumbprint"),
            "SerialNumber", signature.Str("serialNumber"), "NotBefore", signature.Str("notBefore"), "NotAfter", signature.Str("notAfter"),
            "TimestampAuthority", signature.Str("timestampAuthority"), "TimestampIssuer", signature.Str("timestampIssuer"),
            "TimestampThumbprint", signature.Str("timestampThumbprint"), "TimestampSerialNumber", signature.Str("timestampSerialNumber"),
            "TimestampNotBefore", signature.Str("timestampNotBefore"), "TimestampNotAfter", signature.Str("timestampNotAfter"))));
        return 0;
    }
}
