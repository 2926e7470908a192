using System.Net;
using System.Net.Sockets;

namespace Lansario.Tests
{
    /// <summary>
    /// Free ports on 127.0.0.1 for the servers the tests start.
    /// </summary>
    internal static class Loopback
    {
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
