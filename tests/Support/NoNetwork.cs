using System.Net;
using System.Runtime.CompilerServices;

namespace Seltatra.Tests.Support;

internal static class NoNetwork
{
    /// <summary>
    /// The running program's own clients read outside hosts; in the tests they go through a closed
    /// loopback proxy and fail at once, so no test reaches outside this machine.
    /// </summary>
    [ModuleInitializer]
    internal static void Close() => HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", BypassOnLocal: true);
}
