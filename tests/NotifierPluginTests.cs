using System.Windows.Forms;
using Rhino;
using Rhino.PlugIns;
using Xunit;

namespace WorksessionNotifier.Tests;

/// <summary>The plug-in, loaded as Rhino's stand-in loads it and driven by its own timer.</summary>
public sealed class NotifierPluginTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    private readonly StringWriter output = new();
    private readonly string model, a, b;
    private PlugIn plugIn;

    public NotifierPluginTests()
    {
        (model, a, b) = (Write("model.3dm"), Write("a.3dm"), Write("b.3dm"));
        // Captures everything RhinoApp.WriteLine prints, including the line printed on load.
        Console.SetOut(output);
        RhinoDoc.ActiveDoc = new RhinoDoc(model, a, b);
        plugIn = PlugIn.Load(typeof(NotifierPlugin));
    }

    public void Dispose()
    {
        // Settings live in a static dictionary keyed by the plug-in's type. Without this reset, a
        // test that turns notifications off would leave the next test's plug-in off.
        plugIn.Settings.SetBool("Enabled", true);
        plugIn.Shutdown();
        Directory.Delete(dir, true);
    }

    private string Write(string name)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, name);
        return path;
    }

    private static void Append(string path) => File.AppendAllText(path, " edited");

    private string Run(string script)
    {
        // Keeps only the text written by this script, so earlier output cannot match.
        var start = output.GetStringBuilder().Length;
        RhinoApp.RunScript(script, true);
        return output.ToString().Substring(start);
    }

    private static bool Pump(Func<bool> until, int seconds)
    {
        // Each round runs pending window messages and then sleeps 50 ms. The condition is checked
        // once more after the deadline, so a success in the last round still counts.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !until() && DateTime.UtcNow < end; Thread.Sleep(50)) Application.DoEvents();
        return until();
    }

    private static void Wait(int seconds) => Pump(() => false, seconds);
    private static NotificationWindow? Popup => Application.OpenForms.OfType<NotificationWindow>().FirstOrDefault();
    /// <summary>
    /// The popup's close box only hides it, so its visibility, not whether it is open, tells if it
    /// is up.
    /// </summary>
    private static bool Shown => Popup?.Visible == true;
    private string Status => ((NotifierPlugin)plugIn).DiagnosticStatus;
    private static void ClickRefresh() => Popup!.Controls.OfType<Button>().Single().PerformClick();

    [Fact]
    public void LoadingPrintsTheLoadedLineAndReadsTheSavedSetting()
    {
        Assert.Contains("Worksession Notifier loaded. Commands: WSNotifyStatus, WSNotifyOn, WSNotifyOff, WSNotifyShow.", output.ToString());
        Run("WSNotifyOff");
        plugIn.Shutdown();
        // The new instance reads the setting saved by the first one.
        plugIn = PlugIn.Load(typeof(NotifierPlugin));
        Assert.Contains("Enabled=False", Status);
    }

    [Fact]
    public void AChangedReferenceIsNotifiedOnceSettledButTheActiveModelIsNot()
    {
        // Deleting b makes it show as unavailable.
        File.Delete(b);
        Wait(3);
        Append(a);
        Append(model);
        Assert.True(Pump(() => Shown, 40));
        Assert.Equal([a], Popup!.Controls.OfType<ListBox>().Single().Items.Cast<string>());
        var status = Run("WSNotifyStatus");
        Assert.Contains("Changed: " + a, status);
        Assert.Contains("Unavailable: " + b, status);
        // The active model is first in ModelPaths and is not a reference, so its edit must not
        // appear.
        Assert.DoesNotContain(model, status);
    }

    [Fact]
    public void RefreshFromThePopupWaitsUntilTheNotifiedFileHoldsStill()
    {
        Wait(3);
        Append(a);
        Assert.True(Pump(() => Shown, 40));
        // The second edit means the file is still changing when Refresh is clicked.
        Append(a);
        ClickRefresh();
        Assert.True(Pump(() => Popup!.Controls.OfType<Label>().Single().Text.StartsWith("A file is still changing or unavailable"), 5));
        Assert.Contains("Changed: " + a, Run("WSNotifyStatus"));
        // Once the second edit settles, it is notified again, which makes two notifications.
        Assert.True(Pump(() => Status.Contains("Notifications=2"), 40));
        ClickRefresh();
        Assert.True(Pump(() => output.ToString().Contains("Worksession Notifier: reference refresh completed."), 5));
        Assert.False(Shown);
        Assert.Contains("Pending=0", Status);
    }

    [Fact]
    public void ReferencesThatRhinoReloadsBecomeNewBaselines()
    {
        Wait(3);
        Append(a);
        Run("-Worksession Refresh");
        Wait(35);
        Assert.False(Shown);
        Assert.Contains("Pending=0; Notifications=0", Status);
    }

    [Fact]
    public void TrackingFollowsTheReferenceListAndTheActiveDocument()
    {
        Assert.True(Pump(() => Status.Contains("Monitored=2"), 5));
        RhinoDoc.ActiveDoc!.Worksession.ModelPaths = [model, b];
        Assert.True(Pump(() => Status.Contains("Monitored=1"), 5));
        // b becomes the active model here, so it must no longer be watched.
        RhinoDoc.ActiveDoc = new RhinoDoc(b, a);
        Assert.True(Pump(() => Status.Contains("Document=" + RhinoDoc.ActiveDoc.RuntimeSerialNumber), 5));
        Assert.DoesNotContain("Watching: " + b, Run("WSNotifyStatus"));
    }

    [Fact]
    public void StatusPrintsTheStatusLineAndTheWatchedPaths()
    {
        Assert.True(Pump(() => Status.Contains("Monitored=2"), 5));
        var status = Run("WSNotifyStatus");
        Assert.StartsWith("Enabled=True; Monitored=2; Pending=0", status);
        Assert.Contains("Watching: " + a, status);
        Assert.Contains("Watching: " + b, status);
    }

    [Fact]
    public void NothingIsReadWhileOff()
    {
        Assert.Contains("Worksession Notifier: OFF", Run("WSNotifyOff"));
        Wait(3);
        Assert.Contains("Monitored=0", Status);
        Assert.Contains("Worksession Notifier: ON", Run("WSNotifyOn"));
        Assert.True(Pump(() => Status.Contains("Monitored=2"), 5));
    }

    [Fact]
    public void ShowWithNothingPendingSaysSo() => Assert.Contains("Worksession Notifier: no pending changes.", Run("WSNotifyShow"));

    [Fact]
    public void ShutdownStopsThePollerAndDisposesThePopup()
    {
        Wait(3);
        Append(a);
        Assert.True(Pump(() => Shown, 40));
        var popup = Popup!;
        plugIn.Shutdown();
        Assert.True(popup.IsDisposed);
        // A new document left unreported after three seconds shows the poller has stopped.
        RhinoDoc.ActiveDoc = new RhinoDoc(model, a);
        Wait(3);
        Assert.DoesNotContain("Document=" + RhinoDoc.ActiveDoc.RuntimeSerialNumber, Status);
    }
}
