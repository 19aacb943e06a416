/*
 * Polls the files referenced by the active document's worksession and offers to refresh them in
 * Rhino when they change. A one-second timer drives Poll, which rebuilds the watched path list,
 * starts a background stamp scan at most every 15 seconds, feeds finished scans to the
 * ChangeTracker and shows or hides the popup. The generation counter marks which scan results are
 * still valid, and Reset, path-list changes, reloads and refreshes all bump it. A refresh
 * requested from the popup runs later from Poll once no command is active.
 */
using Rhino;
using System.Diagnostics.CodeAnalysis;

namespace WorksessionNotifier;

public sealed class NotifierPlugin : Rhino.PlugIns.PlugIn
{
    public static NotifierPlugin? Instance { get; private set; }
    private readonly ChangeTracker tracker = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private NotificationWindow? popup;
    private string activePath = "";
    private string[] paths = Array.Empty<string>();
    private Task<Observation[]>? scan;
    private Task<Observation[]>? refreshCheck;
    private uint documentSerial;
    /// <summary>
    /// Reference paths seen reloading outside this plug-in's own refresh; Poll forgets them so the
    /// next scan takes a fresh baseline instead of reporting the reload as a change.
    /// </summary>
    private readonly HashSet<string> reloaded = new(StringComparer.OrdinalIgnoreCase);
    private bool refreshQueued, refreshing, enabled, stopped;
    /// <summary>
    /// generation identifies the current tracking state; scanGeneration records it when a scan
    /// starts, and a finished scan whose value no longer matches is discarded.
    /// </summary>
    private int generation, scanGeneration, notifications;
    private DateTime nextScan = DateTime.MinValue;
    private string[] errors = Array.Empty<string>();

    public NotifierPlugin() => Instance = this;
    public override Rhino.PlugIns.PlugInLoadTime LoadTime => Rhino.PlugIns.PlugInLoadTime.AtStartup;

    protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
    {
        enabled = Settings.GetBool("Enabled", true);
        timer.Tick += Tick;
        RhinoDoc.AddRhinoObject += ObjectAdded;
        RhinoDoc.EndOpenDocument += ReferenceOpened;
        timer.Start();
        RhinoApp.WriteLine("Worksession Notifier loaded. Commands: WSNotifyStatus, WSNotifyOn, WSNotifyOff, WSNotifyShow.");
        return Rhino.PlugIns.LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        stopped = true;
        timer.Stop(); timer.Dispose();
        RhinoDoc.AddRhinoObject -= ObjectAdded; RhinoDoc.EndOpenDocument -= ReferenceOpened;
        popup?.Dispose();
    }

    private void ObjectAdded(object? sender, Rhino.DocObjects.RhinoObjectEventArgs e)
    {
        var doc = e.TheObject.Document;
        // Events are ignored during this plug-in's own refresh, which RefreshAll handles by
        // acknowledging, and for any document other than the tracked one.
        if (refreshing || doc is null || doc.RuntimeSerialNumber != documentSerial) return;
        var serial = e.TheObject.WorksessionReferenceSerialNumber;
        // A zero serial means the object does not come from a worksession reference.
        if (serial == 0) return;
        var path = doc.Worksession.ModelPathFromSerialNumber(serial);
        if (!string.IsNullOrEmpty(path)) reloaded.Add(path);
    }

    private void ReferenceOpened(object? sender, Rhino.DocumentOpenEventArgs e)
    {
        if (refreshing || !e.Reference || e.DocumentSerialNumber != documentSerial) return;
        if (!string.IsNullOrEmpty(e.FileName)) reloaded.Add(e.FileName);
    }

    public void SetEnabled(bool value) { enabled = value; Settings.SetBool("Enabled", value); Reset(); RhinoApp.WriteLine("Worksession Notifier: " + (value ? "ON" : "OFF")); }

    /// <summary>
    /// Drops all tracking so the next Poll starts fresh; the scan task itself is not cancelled, so
    /// incrementing generation is what makes its results be ignored.
    /// </summary>
    private void Reset()
    {
        generation++;
        tracker.Clear();
        reloaded.Clear();
        errors = [];
        refreshCheck = null;
        refreshQueued = false;
        popup?.Hide();
        nextScan = DateTime.MinValue;
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "The scheduled poller reports the error instead of raising a Windows timer exception into Rhino.")]
    private void Tick(object? sender, EventArgs e)
    {
        try { Poll(); }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Worksession Notifier: " + ex.Message);
            // After an error, the next scan is delayed by 15 seconds; Poll still runs on the
            // following ticks.
            nextScan = DateTime.UtcNow.AddSeconds(15);
        }
    }

    private void Poll()
    {
        if (stopped || !enabled || refreshing) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) { if (documentSerial != 0) { Reset(); documentSerial = 0; } return; }
        // Nothing is scanned, shown or refreshed while a command runs, so a queued refresh waits
        // here.
        if (RhinoApp.InCommand != 0) return;
        if (documentSerial != doc.RuntimeSerialNumber || !StringComparer.OrdinalIgnoreCase.Equals(activePath, doc.Path ?? "")) { Reset(); documentSerial = doc.RuntimeSerialNumber; activePath = doc.Path ?? ""; }
        var next = (doc.Worksession.ModelPaths ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p) && !StringComparer.OrdinalIgnoreCase.Equals(p, activePath)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The set comparison ignores order; a different set invalidates an in-flight scan and any
        // queued refresh.
        if (!new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase).SetEquals(next)) { generation++; nextScan = DateTime.MinValue; refreshCheck = null; refreshQueued = false; }
        paths = next;
        tracker.Reconcile(paths);
        if (reloaded.Count > 0)
        {
            generation++;
            // Forgetting and then reconciling recreates these entries with no baseline, so the
            // immediate rescan only records their new stamps.
            foreach (var path in reloaded) tracker.Forget(path);
            reloaded.Clear();
            tracker.Reconcile(paths);
            nextScan = DateTime.MinValue;
        }

        if (scan is not null && scan.IsCompleted)
        {
            // GetResult rethrows if the scan task faulted, and Tick reports that exception.
            var result = scan.GetAwaiter().GetResult(); scan = null;
            if (scanGeneration == generation)
            {
                errors = result.Where(o => o.Error is not null).Select(o => o.Path + ": " + o.Error).ToArray();
                if (tracker.Observe(result, DateTime.UtcNow).Count > 0) { notifications++; ShowPending(); }
            }
        }
        if (tracker.Pending.Count == 0) { popup?.Hide(); refreshQueued = false; refreshCheck = null; }
        else if (popup?.Visible == true && !refreshQueued) popup.UpdateFiles(tracker.Pending);
        if (refreshQueued) { RefreshAll(doc); return; }
        if (scan is null && DateTime.UtcNow >= nextScan && paths.Length > 0)
        {
            var snapshot = paths.ToArray(); scanGeneration = generation;
            // Reads run on the thread pool against a copy of paths, so Poll can replace the array
            // in the meantime.
            scan = Task.Run(() => snapshot.Select(ChangeTracker.Read).ToArray());
            nextScan = DateTime.UtcNow.AddSeconds(15);
        }
    }

    public void ShowPending()
    {
        if (tracker.Pending.Count == 0) { RhinoApp.WriteLine("Worksession Notifier: no pending changes."); return; }
        popup ??= CreatePopup();
        popup.UpdateFiles(tracker.Pending);
        popup.ShowNearRhino(RhinoApp.MainWindowHandle());
    }

    private NotificationWindow CreatePopup()
    {
        var window = new NotificationWindow();
        // The button only queues the refresh; Poll performs it on a later tick when no command is
        // running.
        window.RefreshRequested = () => { refreshQueued = true; window.UpdateFiles(tracker.Pending, "References will refresh when the current command finishes."); };
        return window;
    }

    private void RefreshAll(RhinoDoc doc)
    {
        var pending = tracker.Pending.ToArray();
        if (pending.Length == 0) return;

        // The refresh takes several ticks: the first call starts a fresh background read and
        // returns, and later calls wait for that read to finish.
        if (refreshCheck is null)
        {
            var snapshot = paths.ToArray();
            refreshCheck = Task.Run(() => snapshot.Select(ChangeTracker.Read).ToArray());
            return;
        }
        if (!refreshCheck.IsCompleted) return;

        var checkedFiles = refreshCheck.GetAwaiter().GetResult();
        refreshCheck = null;
        refreshQueued = false;
        // The refresh goes ahead only if every watched file is readable and each pending change
        // still has the stamp it was reported with. Otherwise the popup asks the user to retry and
        // a rescan starts on the next tick.
        if (checkedFiles.Any(o => o.Stamp is null) || pending.Any(p => !checkedFiles.Any(o => StringComparer.OrdinalIgnoreCase.Equals(o.Path, p.Path) && o.Stamp == p.Stamp)))
        {
            popup?.UpdateFiles(pending, "A file is still changing or unavailable. Please try again shortly.");
            nextScan = DateTime.MinValue;
            return;
        }

        // While refreshing is set, Poll and the reload handlers ignore everything raised while the
        // Worksession command reloads references.
        refreshing = true;
        Rhino.Commands.Result? commandResult = null;
        EventHandler<Rhino.Commands.CommandEventArgs> handler = (_, e) =>
        {
            // The refresh needs both RunScript to succeed and the Worksession command to report
            // Success; this handler records the command's result.
            if (e.CommandEnglishName.Equals("Worksession", StringComparison.OrdinalIgnoreCase)) commandResult = e.CommandResult;
        };
        Rhino.Commands.Command.EndCommand += handler;
        try
        {
            if (RhinoApp.RunScript("_-Worksession _Refresh _Enter", false) && commandResult == Rhino.Commands.Result.Success)
            {
                // All readable checked files, not only the pending ones, become new baselines, and
                // the generation bump discards any scan started before the refresh.
                tracker.Acknowledge(checkedFiles.Where(o => o.Stamp is not null).Select(o => new Change(o.Path, o.Stamp!.Value, DateTime.UtcNow)));
                generation++;
                popup?.Hide();
                nextScan = DateTime.MinValue;
                RhinoApp.WriteLine("Worksession Notifier: reference refresh completed.");
            }
            else popup?.UpdateFiles(pending, "Refresh did not complete. Check the Worksession manager.");
        }
        finally
        {
            // Unsubscribing and clearing refreshing in finally keeps a thrown script from leaving
            // the handler attached or polling disabled.
            Rhino.Commands.Command.EndCommand -= handler;
            refreshing = false;
        }
    }

    public string DiagnosticStatus =>
        $"Enabled={enabled}; Monitored={tracker.Count}; Pending={tracker.Pending.Count}; Notifications={notifications}; " +
        $"PopupVisible={popup?.Visible == true}; ScanRunning={scan is not null && !scan.IsCompleted}; Document={documentSerial}";

    public void PrintStatus()
    {
        RhinoApp.WriteLine(DiagnosticStatus);
        foreach (var path in paths) RhinoApp.WriteLine("Watching: " + path);
        foreach (var error in errors) RhinoApp.WriteLine("Unavailable: " + error);
        foreach (var change in tracker.Pending) RhinoApp.WriteLine("Changed: " + change.Path);
    }
}

/// <summary>
/// Each command calls the single plug-in instance set in its constructor; the null-forgiving
/// operator relies on that having already happened.
/// </summary>
public sealed class StatusCommand : Rhino.Commands.Command { public override string EnglishName => "WSNotifyStatus"; protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode) { NotifierPlugin.Instance!.PrintStatus(); return Rhino.Commands.Result.Success; } }
public sealed class OnCommand : Rhino.Commands.Command { public override string EnglishName => "WSNotifyOn"; protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode) { NotifierPlugin.Instance!.SetEnabled(true); return Rhino.Commands.Result.Success; } }
public sealed class OffCommand : Rhino.Commands.Command { public override string EnglishName => "WSNotifyOff"; protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode) { NotifierPlugin.Instance!.SetEnabled(false); return Rhino.Commands.Result.Success; } }
public sealed class ShowCommand : Rhino.Commands.Command { public override string EnglishName => "WSNotifyShow"; protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode) { NotifierPlugin.Instance!.ShowPending(); return Rhino.Commands.Result.Success; } }
