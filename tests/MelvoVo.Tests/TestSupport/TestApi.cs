using MelvoVoApi;

namespace MelvoVo.Tests.TestSupport;

/// <summary>
/// The in-process MelvoVo API stand-in, started once for the whole run. The plug-in finds it as it finds
/// any API: through <c>RD_RHINO_API_BASE_URL</c>.
/// </summary>
public static class TestApi
{
    public const string BaseUrlVariable = "RD_RHINO_API_BASE_URL";

    private static readonly Lazy<ApiServer> Started = new(() =>
    {
        var server = ApiServer.Start();
        Environment.SetEnvironmentVariable(BaseUrlVariable, server.BaseUrl);
        return server;
    });

    public static ApiServer Server => Started.Value;
}
