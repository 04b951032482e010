// Stand-in for the CAD host's application object (RhinoCommon's Rhino.RhinoApp), and RhinoHost,
// the stand-in's own loader and UI loop that the host program and the tests drive.
using System.Collections.Concurrent;
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly ConcurrentQueue<(Delegate Method, object[] Args)> Work = new();
        private static readonly AutoResetEvent WorkQueued = new(false);

        /// <summary>Raised by the UI loop whenever no queued work is waiting.</summary>
        public static event EventHandler Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Queues the call for the UI loop, even when called from the UI thread.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Work.Enqueue((method, args));
            WorkQueued.Set();
        }

        public static bool RunScript(string script, bool echo) => Command.RunScript(script);

        internal static bool RunQueued(Func<bool> condition)
        {
            while (Work.TryDequeue(out var item))
            {
                try { item.Method.DynamicInvoke(item.Args); }
                catch (Exception ex) { Console.Error.WriteLine("[host] UI work failed: " + (ex.InnerException ?? ex)); }
                if (condition()) return true;
            }
            return condition();
        }

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        internal static void WaitForWork(TimeSpan timeout) => WorkQueued.WaitOne(timeout);
    }

    /// <summary>
    /// The stand-in's own: loads a plug-in the way the host does and runs the one UI loop. Its
    /// state is static, as the host's is.
    /// </summary>
    public static class RhinoHost
    {
        private static readonly List<PlugIn> Loaded = new();

        /// <summary>Answers a command prompt once the words typed after the command run out.</summary>
        public static Func<string, string> PromptReader { get; set; }

        public static PlugIn LoadPlugIn(string assemblyPath) => LoadPlugIn(Assembly.LoadFrom(assemblyPath));

        /// <summary>Creates the assembly's PlugIn subclass, calls OnLoad and registers its commands.</summary>
        public static PlugIn LoadPlugIn(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract && t.IsPublic).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PlugIn))));
            var message = "";
            if (plugIn.Load(ref message) != LoadReturnCode.Success)
            {
                Console.Error.WriteLine($"[host] {assembly.GetName().Name} failed to load: {message}");
                return null;
            }
            foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Command))))
                Command.Register((Command)Activator.CreateInstance(type));
            Loaded.Add(plugIn);
            return plugIn;
        }

        /// <summary>Calls OnShutdown on every loaded plug-in, as the host does on exit.</summary>
        public static void Shutdown()
        {
            foreach (var plugIn in Loaded) plugIn.Shutdown();
            Loaded.Clear();
        }

        /// <summary>
        /// Runs queued UI work in order and raises Idle when none waits, until the condition holds
        /// or the time is up. Returns whether the condition held.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, TimeSpan timeout)
        {
            var end = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            while (true)
            {
                if (RhinoApp.RunQueued(condition)) return true;
                RhinoApp.RaiseIdle();
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return condition();
                RhinoApp.WaitForWork(left < TimeSpan.FromMilliseconds(10) ? left : TimeSpan.FromMilliseconds(10));
            }
        }

        public static void Run(TimeSpan time) => RunUntil(() => false, time);
    }
}
