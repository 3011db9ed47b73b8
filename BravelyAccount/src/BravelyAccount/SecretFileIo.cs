using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace BravelyAccount;

/// <summary>
/// Hardened file IO for the secret stores: atomic replace-write + bounded transient-retry
/// across the cross-process read/replace race. Internal (extracted read/write/delete contract).
/// </summary>
internal static class SecretFileIo
{
    private const int MaxAttempts = 12;

    /// <summary>
    /// Reads a secret file tolerantly: returns null when absent, and retries transient IO
    /// (File.Open briefly fails while a concurrent same-user process atomically replaces the file).
    /// Null means "no secret" (re-authenticate) rather than a fatal error.
    /// </summary>
    internal static async Task<byte[]?> ReadAsync(string path, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, bufferSize: 4096, useAsync: true);
                using var ms = new MemoryStream();
                await fs.CopyToAsync(ms, ct).ConfigureAwait(false);
                return ms.ToArray();
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                await BackoffAsync(attempt, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Replaces the secret file atomically: write a uniquely-named sibling temp, then a single
    /// File.Move(overwrite:true) (MOVEFILE_REPLACE_EXISTING on Windows) over the destination. The
    /// destination is never observable half-written; the temp is removed on failure.
    /// </summary>
    internal static async Task WriteAsync(string path, byte[] bytes, CancellationToken ct)
    {
        string? dir = Path.GetDirectoryName(path);

        for (int attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var tmp = Path.Combine(dir!, Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));
            try
            {
                await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, bufferSize: 4096, useAsync: true))
                {
                    await fs.WriteAsync(bytes, ct).ConfigureAwait(false);
                    await fs.FlushAsync(ct).ConfigureAwait(false);
                }

                File.Move(tmp, path, overwrite: true);
                return;
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                TryDelete(tmp);
                await BackoffAsync(attempt, ct).ConfigureAwait(false);
            }
            catch
            {
                TryDelete(tmp);
                throw; // non-transient or out of attempts -> propagate, never a silent half-write
            }
        }
    }

    /// <summary>
    /// Tolerant remove: never throws on a missing file, retried across transient cross-process
    /// contention.
    /// </summary>
    internal static async Task DeleteAsync(string path, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                File.Delete(path);
                return;
            }
            catch (FileNotFoundException)
            {
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                await BackoffAsync(attempt, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Byte-for-byte equality; two nulls (both absent) are equal.</summary>
    internal static bool Equal(byte[]? a, byte[]? b) =>
        a is null || b is null ? a is null && b is null : a.AsSpan().SequenceEqual(b);

    private static bool IsTransient(Exception ex) =>
        ex is IOException || ex is UnauthorizedAccessException;

    /// <summary>
    /// Gentle backoff (20ms x attempt, capped 150ms): rides out transient access denials and the
    /// milliseconds-wide read/replace window without blocking the calling thread.
    /// </summary>
    private static Task BackoffAsync(int attempt, CancellationToken ct) =>
        Task.Delay(Math.Min(20 * attempt, 150), ct);

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
