using System.Net.Sockets;

namespace BravelyAccount.Diagnostics;

/// <summary>Short machine codes for a problem's exception, so reports group by cause, never by message text.</summary>
public static class ProblemCodes
{
    /// <summary>The code for the innermost cause, or null when there is no exception or no known cause.</summary>
    public static string? From(Exception? error)
    {
        var root = error;
        while (root?.InnerException is not null && root is AggregateException or HttpRequestException or TaskCanceledException)
            root = root.InnerException;
        return root switch
        {
            null => null,
            HttpRequestException { StatusCode: { } status } => "http_" + (int)status,
            BravelyStorageUnreadableException => "storage_unreadable",
            BravelyStorageUnavailableException => "storage_unavailable",
            SocketException socket => "socket_" + socket.SocketErrorCode.ToString().ToLowerInvariant(),
            HttpRequestException => "http_failed",
            TimeoutException or TaskCanceledException => "timeout",
            OperationCanceledException => "cancelled",
            UnauthorizedAccessException => "access_denied",
            FileNotFoundException or DirectoryNotFoundException => "not_found",
            IOException => "io",
            System.Text.Json.JsonException => "bad_json",
            OutOfMemoryException => "out_of_memory",
            _ => null,
        };
    }
}
