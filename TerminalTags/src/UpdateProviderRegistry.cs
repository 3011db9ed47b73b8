/*
 * Forwards each update operation (creating the provider, startup handling, tracking an installed
 * update and reading the version string) to the Velopack-backed provider.
 */
using Velopack;

namespace TerminalTags;

internal static class UpdateProviderRegistry
{
    /// <summary>
    /// Returns a new provider on every call, not a shared instance.
    /// </summary>
    public static IUpdateProvider Create()
    {
        return new VelopackUpdateProvider();
    }

    public static void HandleStartup()
    {
        VelopackUpdateProvider.HandleStartup();
    }

    public static void TrackInstalledUpdateIfNeeded()
    {
        VelopackUpdateProvider.TrackInstalledUpdateIfNeeded();
    }

    public static string CurrentVersionString()
        => VelopackUpdateProvider.CurrentVersionString();
}
