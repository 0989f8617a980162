// Stand-in for the Azure CLI (az.cmd) and the Artifact Signing extension: answers the commands the products run from
// the stand-in Azure data $SystemRoot/azure-data.json; keeps the session in AZURE_CONFIG_DIR (azureProfile.json,
// msal_token_cache.json) and extensions in AZURE_EXTENSION_DIR (<name>/<package>-<version>.dist-info/METADATA).
using static CynoVan.StandInWindows.Json;

namespace CynoVan.StandInWindows;

internal static class AzureCli
{
    private const string AccountType = "Microsoft.CodeSigning/codeSigningAccounts";

    internal static Dictionary<string, object?> Data => ParseFile(Path.Combine(Program.Root, "azure-data.json"));

    internal static string ConfigDir => Program.Env("AZURE_CONFIG_DIR") ?? Path.Combine(Program.Env("HOME") ?? ".", ".azure");

    private static string ExtensionDir => Program.Env("AZURE_EXTENSION_DIR") ?? Path.Combine(ConfigDir, "cliextensions");

    private static string ProfilePath => Path.Combine(ConfigDir, "azureProfile.json");

    private static string TokenCachePath => Path.Combine(ConfigDir, "msal_token_cache.json");

    // The session's subscriptions, or null when nobody is signed in.
    internal static List<Dictionary<string, object?>>? Session()
    {
        if (!File.Exists(ProfilePath) || !File.Exists(TokenCachePath)) return null;
        var subscriptions = ParseFile(ProfilePath).A("subscriptions").ToList();
        return subscriptions.Count > 0 ? subscriptions : null;
    }

    internal static string AccountId(Dictionary<string, object?> subscription, Dictionary<string, object?> account) =>
        "/subscriptions/" + subscription.Str("id") + "/resourceGroups/" + account.Str("resourceGroup") +
        "/providers/" + AccountType + "/" + account.Str("name");

    internal static IEnumerable<(Dictionary<string, object?> Subscription, Dictionary<string, object?> Account)> Accounts() =>
        Data.A("subscriptions").SelectMany(s => s.A("accounts").Select(a => (s, a)));

    internal static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string? Opt(string[] args, string name)
    {
        int i = Array.FindIndex(args, a => a == name);
        if (i >= 0) return i + 1 < args.Length ? args[i + 1] : "";
        return args.FirstOrDefault(a => a.StartsWith(name + "="))?.Substring(name.Length + 1);
    }

    private static int Print(object? value)
    {
        Console.WriteLine(Write(value));
        return 0;
    }

    public static int Run(string[] args)
    {
        string command = string.Join(" ", args.TakeWhile(a => !a.StartsWith("-"))).ToLowerInvariant();
        switch (command)
        {
            case "version":
                return Print(Obj("azure-cli", "2.67.0", "azure-cli-core", "2.67.0", "azure-cli-telemetry", "1.1.0",
                    "extensions", Directory.Exists(ExtensionDir)
                        ? Directory.GetDirectories(ExtensionDir).Select(d => Extension(Path.GetFileName(d))).Where(e => e != null)
                            .ToDictionary(e => e!.Str("name")!, e => (object?)e!.Str("version"))
                        : new Dictionary<string, object?>()));
            case "extension show":
                string name = Opt(args, "--name") ?? Opt(args, "-n") ?? "";
                return Extension(name) is { } extension
                    ? Print(extension)
                    : Program.Fail(1, "ERROR: The extension " + name + " is not installed.");
            case "extension add":
                return AddExtension(Program.WinPath(Opt(args, "--source") ?? Opt(args, "-s") ?? ""));
            case "login":
                return Login(Opt(args, "--tenant") ?? Opt(args, "-t"));
            case "logout":
                if (Session() == null) return Program.Fail(1, "ERROR: There are no active accounts.");
                File.Delete(ProfilePath);
                File.Delete(TokenCachePath);
                return 0;
            case "account clear":
                File.Delete(ProfilePath);
                File.Delete(TokenCachePath);
                return 0;
        }
        if (command.StartsWith("artifact-signing") && Extension("artifact-signing") == null)
        {
            return Program.Fail(2, "ERROR: 'artifact-signing' is misspelled or not recognized by the system.");
        }
        var session = Session();
        if (session == null) return Program.Fail(1, "ERROR: Please run 'az login' to setup account.");
        Dictionary<string, object?> current = session.FirstOrDefault(s => s.TryGetValue("isDefault", out var d) && d is true) ?? session[0];
        string? subscriptionArg = Opt(args, "--subscription");
        var subscription = subscriptionArg == null ? current
            : session.FirstOrDefault(s => Same(s.Str("id"), subscriptionArg) || Same(s.Str("name"), subscriptionArg));
        if (subscription == null)
        {
            return Program.Fail(1, "ERROR: Subscription '" + subscriptionArg + "' not found. Check the spelling and casing and try again.");
        }
        var accounts = Accounts().Where(p => Same(p.Subscription.Str("id"), subscription.Str("id"))).ToList();
        switch (command)
        {
            case "account show":
                return Print(current);
            case "account list":
                return Print(session);
            case "ad signed-in-user show":
                var user = Data.O("user");
                return Print(Obj("displayName", user.Str("displayName"), "id", user.Str("id"), "mail", user.Str("mail"),
                    "userPrincipalName", user.Str("userPrincipalName")));
            case "resource list":
                return Print(!Same(Opt(args, "--resource-type"), AccountType) ? new List<object>() : accounts.Select(p => Obj(
                    "id", AccountId(p.Subscription, p.Account), "name", p.Account.Str("name"), "resourceGroup", p.Account.Str("resourceGroup"),
                    "location", p.Account.Str("location"), "type", AccountType)));
            case "resource show":
                string id = Opt(args, "--ids") ?? "";
                var found = Accounts().Where(p => session.Any(s => Same(s.Str("id"), p.Subscription.Str("id"))))
                    .FirstOrDefault(p => Same(AccountId(p.Subscription, p.Account), id.TrimEnd('/')));
                return found.Account == null
                    ? Program.Fail(3, "ERROR: (ResourceNotFound) The Resource '" + id + "' was not found.")
                    : Print(Obj("id", AccountId(found.Subscription, found.Account), "name", found.Account.Str("name"),
                        "resourceGroup", found.Account.Str("resourceGroup"), "location", found.Account.Str("location"), "type", AccountType,
                        "properties", Obj("accountUri", found.Account.Str("accountUri"), "provisioningState", "Succeeded")));
            case "artifact-signing certificate-profile list":
                var match = accounts.FirstOrDefault(p => Same(p.Account.Str("name"), Opt(args, "--account-name"))
                    && Same(p.Account.Str("resourceGroup"), Opt(args, "--resource-group")));
                return match.Account == null
                    ? Program.Fail(3, "ERROR: (ResourceNotFound) The Resource '" + AccountType + "/" + Opt(args, "--account-name") +
                        "' under resource group '" + Opt(args, "--resource-group") + "' was not found.")
                    : Print(match.Account.A("profiles").Select(p => Obj(
                        "id", AccountId(match.Subscription, match.Account) + "/certificateProfiles/" + p.Str("name"),
                        "name", p.Str("name"), "profileType", p.Str("profileType"), "status", p.Str("status"),
                        "certificates", new[] { Obj("subjectName", p.Str("subjectName")) })));
        }
        string word = args.FirstOrDefault() ?? "";
        return Program.Fail(2, "ERROR: '" + word + "' is misspelled or not recognized by the system.");
    }

    private static Dictionary<string, object?>? Extension(string name)
    {
        string folder = Path.Combine(ExtensionDir, name);
        string? metadata = Directory.Exists(folder)
            ? Directory.GetDirectories(folder, "*.dist-info").Select(d => Path.Combine(d, "METADATA")).FirstOrDefault(File.Exists)
            : null;
        if (metadata == null) return null;
        string version = File.ReadAllLines(metadata).FirstOrDefault(l => l.StartsWith("Version: "))?.Substring(9) ?? "";
        return Obj("name", name, "version", version, "extensionType", "whl", "path", folder);
    }

    private static int AddExtension(string source)
    {
        if (!File.Exists(source)) return Program.Fail(1, "ERROR: File " + source + " not found.");
        // A wheel is named <package>-<version>-<tags>.whl; the extension is the package name with '-' for '_'.
        string[] parts = Path.GetFileNameWithoutExtension(source).Split('-');
        if (!source.EndsWith(".whl", StringComparison.OrdinalIgnoreCase) || parts.Length < 3)
        {
            return Program.Fail(1, "ERROR: " + source + " is not a valid extension wheel.");
        }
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
        var tenant = data.O("tenant");
        var user = data.O("user");
        Console.Error.WriteLine("A web browser has been opened at https://login.microsoftonline.com/" + (tenantArg ?? "organizations") +
            "/oauth2/v2.0/authorize. Please continue the login in the web browser. If no web browser is available or if the web browser" +
            " fails to open, use device code flow with `az login --use-device-code`.");
        Thread.Sleep(TimeSpan.FromSeconds(double.TryParse(Program.Env("STANDIN_LOGIN_SECONDS"), out double s) ? s : 1));
        if (tenantArg != null && !Same(tenantArg, tenant.Str("id")) && !Same(tenantArg, tenant.Str("defaultDomain")))
        {
            return Program.Fail(1, "ERROR: AADSTS90002: Tenant '" + tenantArg + "' not found. Check to make sure you have the correct tenant ID" +
                " and are signing into the correct cloud.");
        }
        var subscriptions = data.A("subscriptions").Select((sub, i) => Obj(
            "cloudName", "AzureCloud", "homeTenantId", tenant.Str("id"), "id", sub.Str("id"), "isDefault", i == 0,
            "managedByTenants", new object[0], "name", sub.Str("name"), "state", sub.Str("state"), "tenantId", tenant.Str("id"),
            "user", Obj("name", user.Str("userPrincipalName"), "type", "user"))).ToList();
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ProfilePath, Write(Obj("installationId", Guid.NewGuid().ToString(), "subscriptions", subscriptions)));
        File.WriteAllText(TokenCachePath, Write(Obj("Account", Obj(user.Str("id") + "." + tenant.Str("id"), Obj(
            "username", user.Str("userPrincipalName"), "realm", tenant.Str("id"), "environment", "login.microsoftonline.com")),
            "RefreshToken", Obj("stand-in", Obj("secret", "stand-in-refresh-token-" + Guid.NewGuid().ToString("N"))))));
        return Print(subscriptions);
    }
}
