// Stand-in for the MelvoVo API service, run by hand: `mono MelvoVoApi.exe --port 5077 [--seed seed.json]`.
namespace MelvoVoApi;

public static class Program
{
    public static int Main(string[] args)
    {
        string Arg(string name) => Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var port = int.TryParse(Arg("--port"), out var p) ? p : 5077;
        using var server = ApiServer.Start(port, Arg("--seed"));
        Console.WriteLine($"MelvoVo API stand-in listening on {server.BaseUrl}");
        Console.WriteLine($"Point the plug-in at it: RD_RHINO_API_BASE_URL={server.BaseUrl}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
