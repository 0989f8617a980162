// Stand-in for the Azure CLI (az.cmd) with the Artifact Signing extension: answers the commands the products run
// from the stand-in Azure data $SystemRoot/azure-data.json; keeps the session in AZURE_CONFIG_DIR (azureProfile.json,
// msal_token_cache.json) and extensions in AZURE_EXTENSION_DIR (<name>/<package>-<version>.dist-info/METADATA).
using static CynoVan.StandInWindows.Json;
using static CynoVan.StandInWindows.Program;
using Pair = (System.Collections.Generic.Dictionary<string, object?> Subscription, System.Collections.Generic.Dictionary<string, object?> Account);

namespace CynoVan.StandInWindows;

internal static class AzureCli
{
    private const string AccountType = "Microsoft.CodeSigning/codeSigningAccounts";

    private static JsonObject Data => ParseFile(Path.Combine(Root, "azure-data.json"));

    private static string ConfigDir => Env("AZURE_CONFIG_DIR") ?? Path.Combine(Env("HOME") ?? ".", ".azure");

    private static string ExtensionDir => Env("AZURE_EXTENSION_DIR") ?? Path.Combine(ConfigDir, "cliextensions");

    private static string ProfilePath => Path.Combine(ConfigDir, "azureProfile.json");

    private static string TokenCachePath => Path.Combine(ConfigDir, "msal_token_cache.json");

    internal static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the spaced form "--name value" is found. The "--name=value" form, which az accepts,
    /// gives null here.
    /// </summary>
    internal static string? Opt(string[] args, string name) =>
        Array.FindIndex(args, a => Same(a, name)) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

    private static int Fail(int code, string message) => Program.Fail(code, "ERROR: " + message);

    private static int Print(object? value)
    {
        Console.WriteLine(Write(value));
        return 0;
    }

    // The session's subscriptions, or null when nobody is signed in.
    internal static List<JsonObject>? Session()
    {
        if (!File.Exists(ProfilePath) || !File.Exists(TokenCachePath)) return null;
        var subscriptions = ParseFile(ProfilePath).ObjectsAt("subscriptions").ToList();
        return subscriptions.Count > 0 ? subscriptions : null;
    }

    internal static IEnumerable<Pair> Accounts() =>
        Data.ObjectsAt("subscriptions").SelectMany(s => s.ObjectsAt("accounts").Select(a => (s, a)));

    private static string AccountId(Pair p) =>
        "/subscriptions/" + p.Subscription.Str("id") + "/resourceGroups/" + p.Account.Str("resourceGroup") + "/providers/" + AccountType + "/" + p.Account.Str("name");

    private static JsonObject AccountJson(Pair p) =>
        Obj("id", AccountId(p), "name", p.Account.Str("name"), "resourceGroup", p.Account.Str("resourceGroup"), "location", p.Account.Str("location"), "type", AccountType);

    public static int Run(string[] args)
    {
        string command = string.Join(" ", args.TakeWhile(a => !a.StartsWith("-"))).ToLowerInvariant();
        switch (command)
        {
            case "version":
                // Both versions and the empty extensions object are fixed, whereas az version
                // lists each installed extension with its version.
                return Print(Obj("azure-cli", "2.67.0", "azure-cli-core", "2.67.0", "extensions", Obj()));
            case "extension show":
                string name = Opt(args, "--name") ?? "";
                return Extension(name) is { } extension ? Print(extension) : Fail(1, "The extension " + name + " is not installed.");
            case "extension add":
                // Only a local wheel given by --source is taken, and it is not pip-installed: just
                // a METADATA file is written. az extension add can also install by --name.
                return AddExtension(WinPath(Opt(args, "--source") ?? ""));
            case "login":
                return Login(Opt(args, "--tenant"));
            case "logout":
            case "account clear":
                if (command == "logout" && Session() == null) return Fail(1, "There are no active accounts.");
                File.Delete(ProfilePath);
                File.Delete(TokenCachePath);
                return 0;
        }
        if (command.StartsWith("artifact-signing") && Extension("artifact-signing") == null)
        {
            return Fail(2, "'artifact-signing' is misspelled or not recognized by the system.");
        }
        var session = Session();
        if (session == null) return Fail(1, "Please run 'az login' to setup account.");
        var current = session.FirstOrDefault(s => s.TryGetValue("isDefault", out object? d) && d is true) ?? session[0];
        string? subscriptionArg = Opt(args, "--subscription");
        var subscription = subscriptionArg == null ? current : session.FirstOrDefault(s => Same(s.Str("id"), subscriptionArg));
        if (subscription == null) return Fail(1, "Subscription '" + subscriptionArg + "' not found.");
        var signedIn = Accounts().Where(p => session.Any(s => Same(s.Str("id"), p.Subscription.Str("id")))).ToList();
        var accounts = signedIn.Where(p => Same(p.Subscription.Str("id"), subscription.Str("id"))).ToList();
        switch (command)
        {
            case "account show":
                // This is always the default subscription, even when --subscription is given. az
                // account show honours that option.
                return Print(current);
            case "account list":
                return Print(session);
            case "ad signed-in-user show":
                return Print(Data.ObjectAt("user"));
            case "resource list":
                // Any other or missing --resource-type gives an empty list, whereas az resource
                // list then lists every resource in the subscription.
                return Print(Same(Opt(args, "--resource-type"), AccountType) ? accounts.Select(AccountJson) : Enumerable.Empty<object>());
            case "resource show":
                string id = Opt(args, "--ids") ?? "";
                var found = signedIn.FirstOrDefault(p => Same(AccountId(p), id.TrimEnd('/')));
                if (found.Account == null) return Fail(3, "(ResourceNotFound) The Resource '" + id + "' was not found.");
                var shown = AccountJson(found);
                shown["properties"] = Obj("accountUri", found.Account.Str("accountUri"), "provisioningState", "Succeeded");
                return Print(shown);
            case "artifact-signing certificate-profile list":
                string? accountName = Opt(args, "--account-name"), group = Opt(args, "--resource-group");
                var match = accounts.FirstOrDefault(p => Same(p.Account.Str("name"), accountName) && Same(p.Account.Str("resourceGroup"), group));
                if (match.Account == null) return Fail(3, "(ResourceNotFound) The Resource '" + AccountType + "/" + accountName + "' was not found.");
                return Print(match.Account.ObjectsAt("profiles").Select(p => Obj("id", AccountId(match) + "/certificateProfiles/" + p.Str("name"), "name", p.Str("name"),
                    "profileType", p.Str("profileType"), "status", p.Str("status"), "certificates", new[] { Obj("subjectName", p.Str("subjectName")) })));
        }
        return Fail(2, "'" + args.FirstOrDefault() + "' is misspelled or not recognized by the system.");
    }

    /// <summary>
    /// Only name and version are reported, the version taken from the dist-info folder name, while
    /// az extension show also gives fields such as path and extensionType.
    /// </summary>
    private static JsonObject? Extension(string name)
    {
        string folder = Path.Combine(ExtensionDir, name);
        string? distInfo = Directory.Exists(folder) ? Directory.GetDirectories(folder, "*-*.dist-info").FirstOrDefault() : null;
        return distInfo == null ? null : Obj("name", name, "version", Path.GetFileNameWithoutExtension(distInfo).Split('-')[1]);
    }

    // A wheel is named <package>-<version>-<tags>.whl; the extension is the package name with '-' for '_'.
    private static int AddExtension(string source)
    {
        if (!File.Exists(source)) return Fail(1, "File " + source + " not found.");
        string[] parts = Path.GetFileNameWithoutExtension(source).Split('-');
        if (!source.EndsWith(".whl", StringComparison.OrdinalIgnoreCase) || parts.Length < 3) return Fail(1, source + " is not a valid extension wheel.");
        string name = parts[0].Replace('_', '-');
        if (Extension(name) != null)
        {
            Console.Error.WriteLine("WARNING: Extension '" + name + "' is already installed.");
            return 0;
        }
        string distInfo = Directory.CreateDirectory(Path.Combine(ExtensionDir, name, parts[0] + "-" + parts[1] + ".dist-info")).FullName;
        File.WriteAllText(Path.Combine(distInfo, "METADATA"), "Metadata-Version: 2.1\nName: " + name + "\nVersion: " + parts[1] + "\n");
        return 0;
    }

    private static int Login(string? tenantArg)
    {
        var data = Data;
        string? tenant = data.ObjectAt("tenant").Str("id"), upn = data.ObjectAt("user").Str("userPrincipalName");
        Console.Error.WriteLine("A web browser has been opened at https://login.microsoftonline.com/" + (tenantArg ?? "organizations") +
            "/oauth2/v2.0/authorize. Please continue the login in the web browser.");
        // No browser opens: the message is printed and the wait lasts STANDIN_LOGIN_SECONDS
        // (default 1). Sign-in then succeeds for the data's own tenant, with no user step.
        Thread.Sleep(TimeSpan.FromSeconds(double.TryParse(Env("STANDIN_LOGIN_SECONDS"), out double s) ? s : 1));
        if (tenantArg != null && !Same(tenantArg, tenant))
        {
            return Fail(1, "AADSTS90002: Tenant '" + tenantArg + "' not found.");
        }
        var subscriptions = data.ObjectsAt("subscriptions").Select((sub, i) => Obj("id", sub.Str("id"),
            "isDefault", i == 0, "name", sub.Str("name"), "state", sub.Str("state"), "tenantId", tenant,
            "user", Obj("name", upn, "type", "user"))).ToList();
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ProfilePath, Write(Obj("installationId", Guid.NewGuid().ToString(), "subscriptions", subscriptions)));
        // The cache holds only an account entry and no tokens, unlike the MSAL token cache az
        // keeps.
        File.WriteAllText(TokenCachePath, Write(Obj("Account", Obj(upn, Obj("username", upn, "realm", tenant)))));
        return Print(subscriptions);
    }
}
