// A stand-in for Rhino, not Rhino: plug-ins and commands as the plug-in and its host example call
// them, written from those callers, with the host's side of loading and shutting down a plug-in.
using Rhino.Commands;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        private static readonly Dictionary<string, PersistentSettings> saved = new();

        protected PlugIn() => Settings = saved.TryGetValue(GetType().FullName!, out var settings) ? settings : saved[GetType().FullName!] = new();

        public PersistentSettings Settings { get; }
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        /// <summary>The host's side: creates the plug-in, loads it and makes the public commands of its assembly runnable.</summary>
        public static PlugIn Load(Type type)
        {
            var plugIn = (PlugIn)Activator.CreateInstance(type)!;
            var error = "";
            if (plugIn.OnLoad(ref error) != LoadReturnCode.Success) throw new InvalidOperationException(error);
            Command.Loaded.AddRange(type.Assembly.GetExportedTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract).Select(t => (Command)Activator.CreateInstance(t)!));
            return plugIn;
        }

        /// <summary>The host's side: shuts the plug-in down and drops its commands.</summary>
        public void Shutdown()
        {
            OnShutdown();
            Command.Loaded.RemoveAll(c => c.GetType().Assembly == GetType().Assembly);
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }

    public sealed class CommandEventArgs(string commandEnglishName, Result commandResult) : EventArgs
    {
        public string CommandEnglishName => commandEnglishName;
        public Result CommandResult => commandResult;
    }

    public abstract class Command
    {
        internal static readonly List<Command> Loaded = new();
        public static event EventHandler<CommandEventArgs>? EndCommand;
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc? doc) => RunCommand(doc!, RunMode.Scripted);
        internal static void Ended(string englishName, Result result) => EndCommand?.Invoke(null, new(englishName, result));
    }
}
