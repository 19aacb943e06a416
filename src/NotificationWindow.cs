using System.Drawing;
using System.Windows.Forms;

namespace WorksessionNotifier;

/// <summary>
/// The plug-in's popup: lists the changed reference files and offers to refresh them. The plug-in
/// keeps one window, so its close box only hides it; the plug-in disposes it at shutdown.
/// </summary>
public sealed class NotificationWindow : Form
{
    private readonly Label message = new() { Dock = DockStyle.Top, Height = 36 };
    private readonly ListBox files = new() { Dock = DockStyle.Fill };
    private readonly Button refresh = new() { Text = "Refresh", Dock = DockStyle.Bottom };

    public Action? RefreshRequested { get; set; }

    public NotificationWindow()
    {
        Text = "Worksession Notifier";
        Size = new Size(440, 220);
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        refresh.Click += (_, _) => RefreshRequested?.Invoke();
        Controls.AddRange([files, message, refresh]);
    }

    public void UpdateFiles(IEnumerable<Change> changes, string? text = null)
    {
        message.Text = text ?? "These referenced models changed and can be refreshed:";
        files.Items.Clear();
        foreach (var change in changes) files.Items.Add(change.Path);
    }

    /// <summary>Shows the window on top at the bottom right of the screen that Rhino's window is on.</summary>
    public void ShowNearRhino(IntPtr rhinoWindow)
    {
        var area = Screen.FromHandle(rhinoWindow).WorkingArea;
        Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        Show();
        BringToFront();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }
}
