using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace BravelyAccount;

/// <summary>
/// Resolves the default <see cref="IBravelyStorage"/> for a host app (D7). Windows
/// gets DPAPI CurrentUser protection; non-Windows gets unprotected local user storage
/// only when the app explicitly declared Development/Test/Testing. Normal non-Windows
/// shared-account clients should pass secure IBravelyStorage/host storage.
/// </summary>
public static class BravelyStorageFactory
{
    /// <summary>Stored-entry prefix; consumers pass their AppIdentity.StorageIdPrefix.</summary>
    public const string ScopePrefix = "BravelyAccount";

    // Explicit environment declarations used to gate the NON-Windows plaintext path. DEFAULT IS SECURE:
    // a non-Windows client must not silently write an unprotected token store unless it explicitly
    // declared Development/Test/Testing. Windows may still use its default DPAPI CurrentUser storage.
    private static readonly string[] EnvironmentVariableNames =
    {
        "BRAVELY_ACCOUNT_ENVIRONMENT",
        "DOTNET_ENVIRONMENT",
        "ASPNETCORE_ENVIRONMENT"
    };

    /// <summary>
    /// Creates the platform default secret store rooted under
    /// %APPDATA%/Bravely/{appSlug}/secrets (Windows).
    /// </summary>
    public static IBravelyStorage CreateDefault(string appSlug)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);

        if (OperatingSystem.IsWindows())
            return new DpapiStorage(appSlug);

        if (IsExplicitDevelopmentOrTestEnvironment())
            return new FileStorage(appSlug);

        throw new PlatformNotSupportedException(
            "BravelyAccount default storage is only production-safe on Windows because it uses " +
            "DPAPI. No secure non-Windows storage adapter is available in this package. Pass a " +
            "secure IBravelyStorage implementation for production non-Windows clients, or set " +
            "BRAVELY_ACCOUNT_ENVIRONMENT, DOTNET_ENVIRONMENT, or ASPNETCORE_ENVIRONMENT to " +
            "Development, Test, or Testing for local dev/test plaintext file storage.");
    }

    internal static bool IsExplicitDevelopmentOrTestEnvironment()
    {
        foreach (var variableName in EnvironmentVariableNames)
        {
            if (IsDevelopmentOrTest(Environment.GetEnvironmentVariable(variableName)))
                return true;
        }

        return false;
    }

    private static bool IsDevelopmentOrTest(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return value.Equals("Development", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Test", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Testing", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Canonical secrets dir {baseDir}/Bravely/{appSlug}/secrets. Every base candidate
    /// (ApplicationData, XDG data home) is rooted under a distinct '/Bravely' child on
    /// every platform — never the base itself, never a shared parent.
    /// </summary>
    internal static string BuildSecretsRoot(string baseDir, string appSlug)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        var root = Path.GetFullPath(Path.Combine(baseDir, "Bravely"));
        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        var secretsDir = Path.GetFullPath(Path.Combine(root, appSlug, "secrets"));
        if (!secretsDir.StartsWith(rootWithSep, StringComparison.Ordinal))
            throw new ArgumentException("Resolved secrets root escapes the Bravely data directory.", nameof(appSlug));
        return secretsDir;
    }

    internal static string ResolveSecretPath(string rootDir, string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        var safe = new string(key.Select(c =>
            char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '_').ToArray());

        var rootWithSep = rootDir.EndsWith(Path.DirectorySeparatorChar)
            ? rootDir
            : rootDir + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(rootDir, safe + ".bin"));

        if (!path.StartsWith(rootWithSep, StringComparison.Ordinal))
            throw new ArgumentException("Resolved secret path escapes the storage root.", nameof(key));

        return path;
    }
}

/// <summary>
/// Windows per-user secret store: DPAPI CurrentUser over bytes, with app-scope-specific
/// entropy so one app's scope cannot decrypt another app's secrets.
/// </summary>
[SupportedOSPlatform("windows")]
[global::System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Security",
    "CA1416:Platform compatibility",
    Justification = "OperatingSystem.IsWindows() guards the protection calls; the type itself is built to run on Windows only.")]
internal sealed class DpapiStorage : IBravelyStorage
{
    private readonly string scope;
    private readonly string rootDir;
    private readonly byte[] entropy;

    public DpapiStorage(string appSlug)
    {
        scope = BravelyStorageFactory.ScopePrefix + "." + appSlug; // BravelyAccount.{slug}
        // App-scope-specific optional entropy.
        entropy = global::System.Text.Encoding.UTF8.GetBytes(scope);
        rootDir = BravelyStorageFactory.BuildSecretsRoot(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            appSlug);
        Directory.CreateDirectory(rootDir); // ACL = inherited (no explicit DACL, D7)
    }

    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DpapiStorage requires Windows.");

        var protectedBytes = ProtectedData.Protect(value, entropy, DataProtectionScope.CurrentUser);
        return SecretFileIo.WriteAsync(PathFor(key), protectedBytes, ct);
    }

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DpapiStorage requires Windows.");

        var path = PathFor(key);
        var bytes = await SecretFileIo.ReadAsync(path, ct).ConfigureAwait(false);

        if (bytes == null) return null;

        try
        {
            return ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null; // corrupt/incompatible-entropy secret -> treat as absent
        }
    }

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        return SecretFileIo.DeleteAsync(PathFor(key), ct);
    }

    private string PathFor(string key) => BravelyStorageFactory.ResolveSecretPath(rootDir, key);

    internal string StorageRoot => rootDir;
}

/// <summary>
/// Unprotected fallback (non-Windows: Linux/macOS/CI) for development and test environments.
/// Values are stored as opaque bytes without protection — secret content is the consumer's
/// responsibility (D7). Production non-Windows consumers must pass their own secure
/// IBravelyStorage instead of reaching this development/test fallback by default.
/// </summary>
internal sealed class FileStorage : IBravelyStorage
{
    private readonly string rootDir;

    public FileStorage(string appSlug)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);

        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        if (string.IsNullOrEmpty(xdg))
            xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "share");

        // BuildSecretsRoot re-anchors the data home under its own '/Bravely' child,
        // matching the DPAPI path layout.
        rootDir = BravelyStorageFactory.BuildSecretsRoot(xdg, appSlug);

        Directory.CreateDirectory(rootDir);
    }

    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
        => SecretFileIo.WriteAsync(PathFor(key), value, ct);

    public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
        => SecretFileIo.ReadAsync(PathFor(key), ct);

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
        => SecretFileIo.DeleteAsync(PathFor(key), ct);

    private string PathFor(string key) => BravelyStorageFactory.ResolveSecretPath(rootDir, key);

    internal string StorageRoot => rootDir;
}
