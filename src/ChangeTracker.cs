/*
 * Debounces file modifications for a set of tracked paths and reports each settled change once.
 * Paths are registered with Reconcile, periodic Read results go to Observe, and Acknowledge
 * accepts handled changes; all of them share one case-insensitive dictionary of per-path entries.
 * A path's first stamp becomes its baseline, and a differing stamp must stay unchanged for
 * SettleTime before it becomes pending.
 */
using System.Diagnostics.CodeAnalysis;

namespace WorksessionNotifier;

public readonly record struct Stamp(long ModifiedUtcTicks, long Length);
public sealed record Observation(string Path, Stamp? Stamp, string? Error);
public sealed record Change(string Path, Stamp Stamp, DateTime DetectedUtc);

public sealed class ChangeTracker
{
    private sealed class Entry
    {
        public Stamp? Baseline;
        public Stamp? Candidate;
        public DateTime CandidateSince;
        public Stamp? Notified;
        public Change? Pending;
    }

    private readonly Dictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);
    public TimeSpan SettleTime { get; set; } = TimeSpan.FromSeconds(3);
    public IReadOnlyList<Change> Pending => entries.Values.Where(e => e.Pending is not null).Select(e => e.Pending!).ToArray();
    public int Count => entries.Count;

    public void Clear() => entries.Clear();
    public void Forget(string path) => entries.Remove(path);

    public void Reconcile(IEnumerable<string> paths)
    {
        var keep = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        foreach (var path in entries.Keys.Where(p => !keep.Contains(p)).ToArray()) entries.Remove(path);
        foreach (var path in keep) if (!entries.ContainsKey(path)) entries[path] = new Entry();
    }

    public void Acknowledge(IEnumerable<Change> changes)
    {
        foreach (var change in changes)
        {
            if (!entries.TryGetValue(change.Path, out var e)) continue;
            e.Baseline = change.Stamp;
            e.Pending = null;
            e.Candidate = null;
            e.Notified = null;
        }
    }

    public IReadOnlyList<Change> Observe(IEnumerable<Observation> observations, DateTime now)
    {
        var created = new List<Change>();
        foreach (var observation in observations)
        {
            if (!entries.TryGetValue(observation.Path, out var e)) continue;
            // A read failure drops the candidate, which restarts its settle time, but it keeps any
            // pending change.
            if (observation.Stamp is not { } stamp) { e.Candidate = null; continue; }
            if (e.Baseline is null) { e.Baseline = stamp; continue; }
            if (stamp == e.Baseline) { e.Candidate = null; e.Pending = null; e.Notified = null; continue; }
            // Example: with baseline (A,100), seeing (B,120) at 0 s records it as the candidate.
            // Seeing (B,120) again at 2 s is skipped by the 3 s settle check, and seeing it at 15
            // s makes it pending. A different stamp in between restarts the clock.
            if (e.Candidate != stamp) { e.Candidate = stamp; e.CandidateSince = now; continue; }
            if (now - e.CandidateSince < SettleTime) continue;
            e.Pending = new Change(observation.Path, stamp, now);
            // Later observations of the same settled stamp refresh Pending but are not returned
            // again.
            if (e.Notified != stamp) { e.Notified = stamp; created.Add(e.Pending); }
        }
        return created;
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "An unavailable network reference is reported as a status, not a plug-in failure.")]
    public static Observation Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? new(path, new Stamp(info.LastWriteTimeUtc.Ticks, info.Length), null) : new(path, null, "File missing or inaccessible");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new(path, null, ex.Message);
        }
    }
}
