// Start of the stand-in IoT hub gateway: dotnet run --project stubs/gateway -- ADDRESS [TOKEN]
using System;
using System.Threading;
using Grpc.Core;

namespace gateway_stub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: gateway-stub ADDRESS [TOKEN]   (commands on standard input, one AgentCommand a line in protobuf JSON)");
                Environment.Exit(2);
            }

            var separator = args[0].LastIndexOf(':');
            var server = new Server
            {
                Services =
                {
                    Gateway.Gateway.BindService(new GatewayStub(Console.In, Console.Out, args.Length > 1 ? args[1] : null))
                },
                Ports = {new ServerPort(args[0].Substring(0, separator), int.Parse(args[0].Substring(separator + 1)), ServerCredentials.Insecure)}
            };
            server.Start();
            Console.WriteLine("gateway listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
