using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using gateway_stub;
using Grpc.Core;
using Xunit;

namespace tests
{
    /// <summary>
    /// Runs the stand-in gateway in-process on a free loopback port with the given commands as its input,
    /// and an agent against it on a thread of its own.
    /// </summary>
    public sealed class TestGateway : IDisposable
    {
        private readonly Server _server;
        private readonly StringWriter _output = new StringWriter();
        private System.Action _stopAgent;
        private Thread _agent;

        public TestGateway(string token, params string[] commands)
        {
            var stub = new GatewayStub(new StringReader(string.Join("\n", commands)), _output, token);
            _server = new Server
            {
                Services = {Gateway.Gateway.BindService(stub)},
                Ports = {new ServerPort("127.0.0.1", 0, ServerCredentials.Insecure)}
            };
            _server.Start();
            Address = "127.0.0.1:" + _server.Ports.First().BoundPort;
        }

        public string Address { get; }

        public Thread StartAgent(System.Action run, System.Action stop)
        {
            _stopAgent = stop;
            _agent = new Thread(() => run()) {IsBackground = true};
            _agent.Start();
            return _agent;
        }

        /// <summary>
        /// Waits until the gateway has printed a line matching each pattern and returns all it printed.
        /// </summary>
        public string[] WaitFor(params string[] patterns)
        {
            return WaitUntil(lines => patterns.All(pattern => lines.Any(line => Matches(pattern, line))));
        }

        /// <summary>
        /// Waits until what the gateway printed, line by line, is done, and returns it.
        /// </summary>
        public string[] WaitUntil(Func<string[], bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                string[] lines;
                lock (_output)
                {
                    lines = _output.ToString().Split(Environment.NewLine);
                }

                if (done(lines))
                {
                    return lines;
                }

                Assert.True(DateTime.UtcNow < deadline, "the gateway printed:\n" + string.Join("\n", lines));
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Whether a line matches a pattern in which '*' stands for any text.
        /// </summary>
        public static bool Matches(string pattern, string line)
        {
            return Regex.IsMatch(line, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$");
        }

        public void Dispose()
        {
            _stopAgent?.Invoke();
            _server.KillAsync().Wait();
            _agent?.Join(TimeSpan.FromSeconds(10));
        }
    }
}
