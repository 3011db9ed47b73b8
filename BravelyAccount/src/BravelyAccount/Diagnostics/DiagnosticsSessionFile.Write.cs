using System.Text.Json;

namespace BravelyAccount.Diagnostics;

internal sealed partial class DiagnosticsSessionFile
{
    /// <summary>
    /// Writes the current record (state, version, uptime, owner, steps) by an atomic replace.
    /// The background writer passes <paramref name="mayRun"/> true: once the terminal record is
    /// written, or the file is disposed, it writes nothing and gets false, which ends its loop, so a
    /// steady write can never replace the terminal record. A failed write is latched in
    /// <see cref="writeFailed"/> for the retry cadence and never thrown.
    /// </summary>
    internal bool WriteNow(bool mayRun)
    {
        var ownerToken = SafeOwner();
        lock (writeGate)
        {
            Dictionary<string, object?> record;
            lock (gate)
            {
                if (mayRun && (terminal || disposed))
                    return false;
                record = new(StringComparer.Ordinal) { ["state"] = state };
                if (version is not null)
                    record["version"] = version;
                record["started_at"] = ProblemRing.Iso(startedAt);
                record["uptime_s"] = (long)clock.GetElapsedTime(startedTicks).TotalSeconds;
                if (!string.IsNullOrEmpty(ownerToken))
                    record["owner"] = ownerToken;
                record["steps"] = steps.Select(s => s.ToJson()).ToList();
            }
            var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(record));
                File.Move(tmp, path, overwrite: true);
                writeFailed = false;
            }
            catch
            {
                writeFailed = true;
                try { File.Delete(tmp); } catch { }
            }
            return true;
        }
    }
}
