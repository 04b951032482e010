// Stand-in for the CAD host's command API (RhinoCommon's Rhino.Commands and Rhino.Input): commands
// found by EnglishName, run by RunScript with the words that follow as answers to their prompts.
using Rhino.Input;

namespace Rhino.Commands
{
    /// <summary>
    /// This stub has four results; RhinoCommon's Result also has values such as UnknownCommand,
    /// CancelModelessDialog and ExitRhino.
    /// </summary>
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public class CommandEventArgs : EventArgs
    {
        /// <summary>
        /// Here the arguments carry only the English name and result; RhinoCommon's
        /// CommandEventArgs also give the command id, local name, plug-in name and document.
        /// </summary>
        internal CommandEventArgs(string name, Result result) { CommandEnglishName = name; CommandResult = result; }
        public string CommandEnglishName { get; }
        public Result CommandResult { get; }
    }

    public abstract class Command
    {
        private static readonly List<Command> Registered = new();

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        static Command()
        {
            foreach (var type in typeof(Command).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
                Registered.Add((Command)Activator.CreateInstance(type, true));
        }

        internal static void Register(Command command) => Registered.Add(command);

        /// <summary>"Name word word": leading _ and - are dropped from the name, and _ from each word.</summary>
        internal static bool RunScript(string script)
        {
            var words = Split(script);
            if (words.Count == 0) return false;
            var name = words[0].TrimStart('_', '-');
            var command = Registered.LastOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                RhinoApp.WriteLine($"Unknown command: {name}");
                return false;
            }
            var outer = RhinoGet.Words;
            RhinoGet.Words = new Queue<string>(words.Skip(1).Select(w => w.StartsWith('_') ? w[1..] : w));
            try
            {
                BeginCommand?.Invoke(null, new CommandEventArgs(command.EnglishName, Result.Success));
                var result = Result.Failure;
                try { result = command.RunCommand(RhinoDoc.ActiveDoc, RunMode.Scripted); }
                finally { EndCommand?.Invoke(null, new CommandEventArgs(command.EnglishName, result)); }
                return result == Result.Success;
            }
            finally { RhinoGet.Words = outer; }
        }

        private static List<string> Split(string script)
        {
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in script + " ")
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else { word.Append(c); any = true; }
            }
            return words;
        }
    }
}

namespace Rhino.Input
{
    using Rhino.Commands;

    public static class RhinoGet
    {
        internal static Queue<string> Words { get; set; } = new();

        /// <summary>
        /// Takes the next word typed after the command; once they run out, asks RhinoHost.PromptReader.
        /// An empty answer gives Nothing where that is accepted, and Cancel otherwise.
        /// </summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            string answer = null;
            if (Words.Count > 0) answer = Words.Dequeue();
            else if (RhinoHost.PromptReader != null) answer = RhinoHost.PromptReader(prompt);
            if (answer == null) return Result.Cancel;
            if (answer.Length == 0) return acceptNothing ? Result.Nothing : Result.Cancel;
            outputString = answer;
            return Result.Success;
        }
    }
}
