// Stand-in for the Rhino application (Rhino is a CAD host and is not rebuilt): `mono RhinoHost.exe [model.obj]`
// starts Rhino with LormeTor loaded and reads its command line from standard input, one line per Enter.
using RhinoHost;

using (var session = RhinoHostSession.Start(args))
{
    // A terminal already shows what is typed; piped input is repeated so the transcript reads as Rhino's.
    session.EchoInput = Console.IsInputRedirected;
    string line;
    while ((line = Console.ReadLine()) != null) session.Type(line);
}
