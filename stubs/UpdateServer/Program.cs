// Stands in for the vendor's update server (caldebex.com): the command line that runs it.
// Usage: UpdateServer <latest version> [port] [download address]
// Then point the viewer at it: BRARELOR_UPDATE_URL=<the address printed>.
using System;

namespace UpdateServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0 || !Version.TryParse(args[0], out _))
            {
                Console.Error.WriteLine("Usage: UpdateServer <latest version> [port] [download address]");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 0;
            string download = args.Length > 2 ? args[2] : "https://caldebex.com/brarelor/download/";
            using (UpdateServer server = UpdateServer.Start(args[0], download, port))
            {
                Console.WriteLine("Serving version " + args[0] + " at " + server.Address + " (Enter stops).");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
