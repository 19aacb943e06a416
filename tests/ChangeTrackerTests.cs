/*
 * Drives ChangeTracker by hand with made-up stamps and with times given as seconds after a fixed
 * start, so only the Read test touches a file. Reconcile sets which paths are tracked, and Observe
 * takes each scan. The tests check what each scan reports, what stays in Pending, and how
 * Acknowledge and Reconcile reset that.
 */
using Xunit;

namespace WorksessionNotifier.Tests;

public class ChangeTrackerTests
{
    private static readonly DateTime Start = new(2026, 1, 1);
    private static readonly Stamp Old = new(1, 10), New = new(2, 20), Newer = new(3, 30);

    /// <summary>
    /// Lists the single path "a" and takes its first scan at the start, which the tests treat as
    /// the baseline.
    /// </summary>
    private static ChangeTracker Tracking(Stamp first)
    {
        var tracker = new ChangeTracker();
        tracker.Reconcile(["a"]);
        tracker.Observe([new("a", first, null)], Start);
        return tracker;
    }

    /// <summary>
    /// A null stamp comes with an error text, as an unreadable file would.
    /// </summary>
    private static IReadOnlyList<Change> Scan(ChangeTracker tracker, Stamp? stamp, int seconds) =>
        tracker.Observe([new("a", stamp, stamp is null ? "missing" : null)], Start.AddSeconds(seconds));

    [Fact]
    public void TheFirstReadIsTheBaselineAndASettledChangeIsReportedOnce()
    {
        var tracker = Tracking(New);
        Assert.Empty(Scan(tracker, New, 15));
        // Newer is seen at 16 and 18 and is still unreported after two seconds of holding still.
        Assert.Empty(Scan(tracker, Newer, 16));
        Assert.Empty(Scan(tracker, Newer, 18));
        // Old differs from the baseline New, so it counts as a change even though it is the older
        // stamp. It first appears at 19 and is reported at 22, three seconds on, and only once.
        Assert.Empty(Scan(tracker, Old, 19));
        Assert.Empty(Scan(tracker, Old, 21));
        Assert.Equal(Old, Assert.Single(Scan(tracker, Old, 22)).Stamp);
        Assert.Empty(Scan(tracker, Old, 40));
        Assert.Single(tracker.Pending);
    }

    [Fact]
    public void AnUnreadableFileKeepsThePendingChangeAndTheBaselineWithdrawsIt()
    {
        var tracker = Tracking(Old);
        Scan(tracker, New, 1);
        Scan(tracker, New, 5);
        Scan(tracker, null, 6);
        Assert.Single(tracker.Pending);
        // Coming back to the baseline stamp withdraws the pending change.
        Scan(tracker, Old, 7);
        Assert.Empty(tracker.Pending);
    }

    [Fact]
    public void AcknowledgeMakesANewBaselineAndReconcileKeepsOnlyListedEntries()
    {
        var tracker = Tracking(Old);
        Scan(tracker, New, 1);
        tracker.Reconcile(["a", "b"]);
        // "gone" is not among the listed paths, so Count stays at the two listed entries.
        tracker.Acknowledge(Scan(tracker, New, 5).Append(new("gone", Newer, Start)));
        Assert.Equal(2, tracker.Count);
        Assert.Empty(Scan(tracker, New, 10));
        Assert.Empty(Scan(tracker, New, 20));
        Assert.Empty(tracker.Pending);
        Scan(tracker, Newer, 21);
        Assert.Single(Scan(tracker, Newer, 25));
        // Unlisting "a" drops its pending change as well as its entry.
        tracker.Reconcile(["b"]);
        Assert.Equal(1, tracker.Count);
        Assert.Empty(tracker.Pending);
    }

    [Fact]
    public void ReadingAMissingFileGivesAnError()
    {
        var read = ChangeTracker.Read(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".3dm"));
        Assert.Null(read.Stamp);
        Assert.NotNull(read.Error);
    }
}
