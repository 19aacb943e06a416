// A stand-in for Rhino, not Rhino: the application, document and object members that the plug-in and
// its host example call, written from those callers. It does Rhino's part for them for real.
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>The host's main window, set by the host.</summary>
        public static IntPtr MainWindow { get; set; }
        /// <summary>Nonzero while a command runs.</summary>
        public static int InCommand { get; private set; }
        public static IntPtr MainWindowHandle() => MainWindow;
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>
        /// Runs the command that the script's first word names, the loaded plug-ins' or the built-in
        /// Worksession command, whose Refresh option reloads every reference of the active document.
        /// Returns false for an unknown command.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = script.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(w => w.TrimStart('_', '-')).ToArray();
            if (words.Length == 0) return false;
            var command = Command.Loaded.Find(c => c.EnglishName.Equals(words[0], StringComparison.OrdinalIgnoreCase));
            if (command is null && !words[0].Equals("Worksession", StringComparison.OrdinalIgnoreCase)) return false;
            var doc = RhinoDoc.ActiveDoc;
            Result result;
            InCommand++;
            try
            {
                if (command is not null) result = command.Run(doc);
                else if (doc is null || !words.Contains("Refresh", StringComparer.OrdinalIgnoreCase)) result = Result.Nothing;
                else { doc.Worksession.Refresh(); result = Result.Success; }
            }
            finally { InCommand--; }
            Command.Ended(command?.EnglishName ?? "Worksession", result);
            return true;
        }
    }

    public sealed class RhinoDoc
    {
        private static uint lastSerial;
        public static RhinoDoc? ActiveDoc { get; set; }
        public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
        public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;

        /// <summary>A document whose worksession holds the model at path and the given references.</summary>
        public RhinoDoc(string path, params string[] references)
        {
            Path = path;
            Worksession = new(this) { ModelPaths = [path, .. references] };
        }

        public uint RuntimeSerialNumber { get; } = ++lastSerial;
        public string? Path { get; set; }
        public Worksession Worksession { get; }

        internal void Reloaded(uint referenceSerial, string path)
        {
            EndOpenDocument?.Invoke(null, new(RuntimeSerialNumber, path, true));
            AddRhinoObject?.Invoke(null, new(new RhinoObject(this, referenceSerial)));
        }
    }

    /// <summary>ModelPaths holds the active model first, then the references; a reference's serial number is its index.</summary>
    public sealed class Worksession(RhinoDoc doc)
    {
        public string[] ModelPaths { get; set; } = [];
        public string ModelPathFromSerialNumber(uint serial) => serial > 0 && serial < ModelPaths.Length ? ModelPaths[serial] : "";

        internal void Refresh()
        {
            for (uint serial = 1; serial < ModelPaths.Length; serial++) doc.Reloaded(serial, ModelPaths[serial]);
        }
    }

    public sealed class DocumentOpenEventArgs(uint documentSerialNumber, string fileName, bool reference) : EventArgs
    {
        public uint DocumentSerialNumber => documentSerialNumber;
        public string FileName => fileName;
        public bool Reference => reference;
    }

    /// <summary>A plug-in's settings, kept for the life of the process as Rhino keeps them between sessions.</summary>
    public sealed class PersistentSettings
    {
        private readonly Dictionary<string, bool> values = new();
        public bool GetBool(string key, bool defaultValue) => values.TryGetValue(key, out var value) ? value : defaultValue;
        public void SetBool(string key, bool value) => values[key] = value;
    }
}

namespace Rhino.DocObjects
{
    public sealed class RhinoObject(RhinoDoc document, uint worksessionReferenceSerialNumber)
    {
        public RhinoDoc? Document => document;
        public uint WorksessionReferenceSerialNumber => worksessionReferenceSerialNumber;
    }

    public sealed class RhinoObjectEventArgs(RhinoObject theObject) : EventArgs
    {
        public RhinoObject TheObject => theObject;
    }
}
