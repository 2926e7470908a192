// Stand-in for the remote stations (devices) the kernel talks to over Modbus TCP: an RTU the kernel
// calls, and a data logger that calls the kernel. Loopback only; every answer comes from the data
// file given on the command line.
using System;
using System.Globalization;

namespace Lansario.Stubs.Stations
{
    public static class Program
    {
        private const string USAGE =
            "Stations rtu <port> <data file> [record file]   RTU: Modbus TCP server on 127.0.0.1:<port>\n" +
            "Stations logger <port> <data file>              data logger: calls the kernel listener on 127.0.0.1:<port>";

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 3 || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine(USAGE);
                return 2;
            }
            try
            {
                switch (args[0].ToLowerInvariant())
                {
                    case "rtu":
                        Rtu rtu = new Rtu(args[2], args.Length > 3 ? args[3] : null);
                        rtu.Start(port);
                        Console.WriteLine("RTU listening on 127.0.0.1:{0}, data file {1}. Enter quits.", rtu.Port, args[2]);
                        // Without a console (started in the background) the RTU runs until it is killed
                        if (Console.ReadLine() == null)
                        {
                            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                        }
                        rtu.Stop();
                        return 0;
                    case "logger":
                        return new DataLogger(args[2]).Run(port) ? 0 : 1;
                    default:
                        Console.Error.WriteLine(USAGE);
                        return 2;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
