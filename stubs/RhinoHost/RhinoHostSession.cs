// Stand-in for the Rhino application itself (Rhino is a CAD host and is not rebuilt): loads LormeTor.dll
// from beside this program as Rhino loads a plug-in, opens a model with the four standard views (an OBJ
// file named on the command line is read into it), and runs Rhino's command line from typed lines.
// Program.Main types what it reads from stdin; tests start the same session in-process and type at it.
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost;

public sealed class RhinoHostSession : IDisposable
{
    private static readonly object StartGate = new();
    private static bool _pluginLoaded;
    private static RhinoHostSession _current;

    private readonly Thread _commandLine;

    private RhinoHostSession()
    {
        _commandLine = new Thread(() =>
        {
            string line;
            while ((line = CommandLine.NextCommandLine()) != null) CommandLine.Execute(line);
        }) { IsBackground = true, Name = "Rhino command line" };
    }

    /// <summary>
    /// Starts Rhino: the plug-in is loaded once per process, every start opens a new model (importing
    /// <c>args[0]</c> when it names a file) with an empty command history and waits at "Command: ".
    /// One session runs at a time.
    /// </summary>
    public static RhinoHostSession Start(params string[] args)
    {
        lock (StartGate)
        {
            if (_current != null) throw new InvalidOperationException("A Rhino session is already running; dispose it first.");
            RhinoApp.ClearHistory();
            CommandLine.Reset();
            if (!_pluginLoaded)
            {
                Application.Instance.Invoke(() => RhinoEtoApp.MainWindow = new Form { Title = "Rhino 8" });
                LoadPlugIn();
                _pluginLoaded = true;
            }
            OpenDocument(args.Length > 0 ? args[0] : null);
            _current = new RhinoHostSession();
            _current._commandLine.Start();
            return _current;
        }
    }

    /// <summary>Everything the command line showed since this session started.</summary>
    public string History => RhinoApp.CommandHistoryWindowText;

    /// <summary>Whether typed lines are repeated on stdout (false when a terminal already shows them).</summary>
    public bool EchoInput { get => RhinoApp.EchoInputToConsole; set => RhinoApp.EchoInputToConsole = value; }

    /// <summary>Types a line and presses Enter: a command name at the "Command" prompt, else the
    /// answer to the running command's prompt ("" accepts the default; "!" cancels the command).</summary>
    public void Type(string line) => CommandLine.Type(line);

    /// <summary>Waits until <see cref="History"/> contains <paramref name="text"/> at or after
    /// <paramref name="from"/> (a <c>History.Length</c> taken earlier; 0 is the start of the session).</summary>
    public bool WaitFor(string text, TimeSpan timeout, int from = 0) => RhinoApp.WaitForHistory(text, from, timeout);

    /// <summary>Waits until no command runs and everything typed has been taken.</summary>
    public bool WaitForIdle(TimeSpan timeout) => CommandLine.WaitForIdle(timeout);

    /// <summary>The end of input: a pending prompt is cancelled, then the command line stops.</summary>
    public void EndInput() => CommandLine.EndInput();

    /// <summary>Ends the input, waits for the running command to finish and closes the model.</summary>
    public void Dispose()
    {
        EndInput();
        _commandLine.Join();
        lock (StartGate)
        {
            if (_current != this) return;
            _current = null;
            RhinoDoc.ActiveDoc = null;
        }
    }

    private static void LoadPlugIn()
    {
        // Beside this program's own file (CodeBase: a shadow-copying test runner moves Location elsewhere).
        // A process that already holds LormeTor, as a test does, keeps the one it has, as one Rhino would.
        var here = Path.GetDirectoryName(new Uri(typeof(RhinoHostSession).Assembly.CodeBase).LocalPath);
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LormeTor")
            ?? Assembly.LoadFrom(Path.Combine(here, "LormeTor.dll"));
        var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
        Application.Instance.Invoke(() =>
        {
            var plugInType = types.First(t => typeof(PlugIn).IsAssignableFrom(t));
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            foreach (var commandType in types.Where(t => t.IsPublic && typeof(Command).IsAssignableFrom(t)))
                CommandLine.Register((Command)Activator.CreateInstance(commandType));

            LoadReturnCode code;
            string message;
            try { code = plugIn.Load(out message); }
            catch (Exception ex) { (code, message) = (LoadReturnCode.ErrorShowDialog, ex.Message); }
            // A failed load is only written to the command line here; for ErrorShowDialog Rhino
            // shows the message in a dialog.
            if (code != LoadReturnCode.Success)
                RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name} plug-in: {(string.IsNullOrEmpty(message) ? "initialization failed." : message)}");
        });
    }

    private static void OpenDocument(string path)
    {
        Application.Instance.Invoke(() =>
        {
            Panels.CloseAll();
            var doc = RhinoDoc.Create();
            RhinoDoc.ActiveDoc = doc;
            if (path == null) return;
            if (doc.Import(path))
            {
                doc.Name = Path.GetFileName(path);
                RhinoApp.WriteLine($"Successfully read file \"{Path.GetFullPath(path)}\"");
            }
            else RhinoApp.WriteLine($"Unable to open file \"{Path.GetFullPath(path)}\"");
        });
    }
}
