/*
 * Opens an absolute http or https URL with xdg-open, falling back to shell execution, and returns
 * false instead of throwing for blank, relative or other-scheme input or when both launches fail.
 */
using System.Diagnostics;

namespace TerminalTags.Platform.Linux;

public static class PlatformLauncher
{
    public static bool OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "xdg-open",
                Arguments = uri.AbsoluteUri,
                UseShellExecute = false,
            };

            Process.Start(startInfo);
            // True only means xdg-open started; its exit status is never awaited.
            return true;
        }
        catch
        {
            try
            {
                // Reached when starting xdg-open throws, such as when it is not on PATH.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true,
                });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
