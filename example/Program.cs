// The start: a short host that does Rhino's part through the stand-in in stubs/RhinoCommon. Its window
// stands in for Rhino's; the arguments are the active model and its worksession's references; commands
// are typed on standard input, a line each.
using System.Windows.Forms;
using Rhino;
using Rhino.PlugIns;
using WorksessionNotifier;

if (args.Length == 0) { Console.WriteLine("Usage: WorksessionHost MODEL [REFERENCE...]"); return; }
RhinoDoc.ActiveDoc = new RhinoDoc(args[0], args.Skip(1).ToArray());
var window = new Form { Text = "Rhino stand-in: " + args[0] };
RhinoApp.MainWindow = window.Handle;
var plugIn = PlugIn.Load(typeof(NotifierPlugin));
window.FormClosed += (_, _) => plugIn.Shutdown();
new Thread(() =>
{
    while (Console.ReadLine() is { } line)
    {
        var name = line.Trim().Split(' ')[0];
        if (name.Length > 0) window.Invoke(new Action(() => { if (!RhinoApp.RunScript(line, true)) Console.WriteLine("Unknown command: " + name); }));
    }
    window.BeginInvoke(new Action(window.Close));
}) { IsBackground = true }.Start();
Application.Run(window);
