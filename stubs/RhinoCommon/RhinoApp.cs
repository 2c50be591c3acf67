// Stand-in for RhinoCommon's Rhino.RhinoApp (Rhino is a CAD host and is not rebuilt): Rhino's command
// line. What is written goes to the command history and to stdout; the lines the host reads are queued
// here and taken either as command names at the idle "Command" prompt or as answers to the running
// command's prompt. Commands run on the Eto UI thread, one at a time.
using System.Text;
using Eto.Forms;
using Rhino.Commands;

namespace Rhino;

public static class RhinoApp
{
    private static readonly object Gate = new();
    private static readonly StringBuilder History = new();
    private static string _prompt; // shown on the command line and not answered yet

    /// <summary>False when a terminal already shows what the person types.</summary>
    internal static bool EchoInputToConsole { get; set; } = true;

    public static string CommandHistoryWindowText { get { lock (Gate) return History.ToString(); } }

    public static void WriteLine(string message)
    {
        lock (Gate)
        {
            // A message that arrives under an open prompt goes above it, and the prompt is shown again.
            if (_prompt != null) Emit("\n", true);
            Emit(message + "\n", true);
            if (_prompt != null) Emit(_prompt, true);
        }
    }

    public static bool RunScript(string script, bool echo) => CommandLine.RunScript(script, echo);

    internal static void ShowPrompt(string prompt) { lock (Gate) Emit(_prompt = prompt + ": ", true); }

    internal static void EchoAnswer(string typed) { lock (Gate) { _prompt = null; Emit(typed + "\n", EchoInputToConsole); } }

    /// <summary>A script takes the idle command line: its text is echoed there (or the prompt line just
    /// closed), so what the command writes does not come under an open prompt.</summary>
    internal static void StartScript(string echoed)
    {
        lock (Gate)
        {
            if (_prompt == null && echoed == null) return;
            Emit((_prompt == null ? "Command: " : string.Empty) + echoed + "\n", true);
            _prompt = null;
        }
    }

    /// <summary>Closes the prompt line when input ends under it.</summary>
    internal static void EndPrompt() { lock (Gate) { _prompt = null; Emit("\n", true); } }

    internal static void ClearHistory() { lock (Gate) { History.Clear(); _prompt = null; } }

    internal static bool WaitForHistory(string text, int from, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        lock (Gate)
        {
            while (History.ToString().IndexOf(text, Math.Min(from, History.Length), StringComparison.Ordinal) < 0)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(Gate, left);
            }
            return true;
        }
    }

    private static void Emit(string text, bool console)
    {
        History.Append(text);
        if (console) { Console.Out.Write(text); Console.Out.Flush(); }
        Monitor.PulseAll(Gate);
    }
}

/// <summary>The input side of the command line, fed by the host and read by commands.</summary>
internal static class CommandLine
{
    private static readonly object Gate = new();
    private static readonly LinkedList<string> Input = new();
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static bool _ended, _running, _cancelled;

    internal static void Register(Command command) { lock (Gate) Commands[command.EnglishName] = command; }

    internal static void Reset() { lock (Gate) { Input.Clear(); _ended = _cancelled = false; } }

    internal static void Type(string line) { lock (Gate) { Input.AddLast(line ?? string.Empty); Monitor.PulseAll(Gate); } }

    internal static void EndInput() { lock (Gate) { _ended = true; Monitor.PulseAll(Gate); } }

    /// <summary>
    /// The idle "Command" prompt: waits for the next typed line while no command runs and claims the
    /// command line for it. Null once the input has ended.
    /// </summary>
    internal static string NextCommandLine()
    {
        lock (Gate)
        {
            bool prompted = false;
            while (true)
            {
                if (_running) prompted = false; // a script ran a command; prompt again after it
                else if (Input.Count > 0)
                {
                    var line = Input.First.Value;
                    Input.RemoveFirst();
                    if (!prompted) RhinoApp.ShowPrompt("Command");
                    RhinoApp.EchoAnswer(line);
                    prompted = false;
                    // A blank line is only skipped here, while at Rhino's own Command prompt Enter
                    // repeats the last command.
                    if (line.Trim().Length == 0) continue;
                    _running = true;
                    return line;
                }
                else if (_ended)
                {
                    if (prompted) RhinoApp.EndPrompt();
                    return null;
                }
                else if (!prompted)
                {
                    RhinoApp.ShowPrompt("Command");
                    prompted = true;
                }
                Monitor.Wait(Gate);
            }
        }
    }

    /// <summary>Runs a line <see cref="NextCommandLine"/> claimed, then frees the command line.</summary>
    internal static void Execute(string line)
    {
        try { Run(line); }
        finally { Release(); }
    }

    internal static bool RunScript(string script, bool echo)
    {
        lock (Gate)
        {
            // Here no script starts while a command or script runs, so a command calling RunScript
            // gets false; Rhino lets commands with the ScriptRunner style run scripts.
            if (_running) return false;
            _running = true;
            Monitor.PulseAll(Gate);
        }
        try
        {
            RhinoApp.StartScript(echo ? script.Trim() : null);
            return Run(script);
        }
        finally { Release(); }
    }

    internal static bool WaitForIdle(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        lock (Gate)
        {
            while (_running || Input.Count > 0)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(Gate, left);
            }
            return true;
        }
    }

    /// <summary>
    /// Shows the running command's prompt and waits for the answer. Null means cancelled: by a line
    /// starting with '!' (Rhino's cancel-and-run prefix; what follows it runs next) or by the end of input.
    /// </summary>
    internal static string ReadAnswer(string prompt)
    {
        lock (Gate)
        {
            if (_cancelled) return null;
            RhinoApp.ShowPrompt(prompt);
            while (Input.Count == 0 && !_ended) Monitor.Wait(Gate);
            if (Input.Count == 0)
            {
                RhinoApp.EndPrompt();
                _cancelled = true;
                return null;
            }
            var line = Input.First.Value;
            Input.RemoveFirst();
            RhinoApp.EchoAnswer(line);
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("!")) return line;
            if (trimmed.Length > 1) Input.AddFirst(trimmed.Substring(1));
            _cancelled = true;
            return null;
        }
    }

    private static void Release()
    {
        lock (Gate)
        {
            _running = _cancelled = false;
            Monitor.PulseAll(Gate);
        }
    }

    private static bool Run(string text)
    {
        var name = text.Trim();
        var mode = RunMode.Interactive;
        // '!' cancels what runs (nothing, here), '_' names the English command, '-' asks for its command-line form.
        while (name.Length > 0 && "!_-".IndexOf(name[0]) >= 0)
        {
            if (name[0] == '-') mode = RunMode.Scripted;
            name = name.Substring(1);
        }
        if (name.Length == 0) return false;

        Command command;
        lock (Gate) Commands.TryGetValue(name, out command);
        if (command == null)
        {
            RhinoApp.WriteLine("Unknown command: " + name);
            return false;
        }

        var doc = RhinoDoc.ActiveDoc;
        Application.Instance.Invoke(() =>
        {
            try { command.Run(doc, mode); }
            catch (Exception ex)
            {
                var error = ex is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner : ex;
                RhinoApp.WriteLine($"{command.EnglishName}: {error.GetType().Name}: {error.Message}");
            }
        });
        return true;
    }
}
