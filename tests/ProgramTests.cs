using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task VersionPrintsAndQuitsEvenWithOtherOptions()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                await Task.Run(() => common_agent.Program.Main(new[] {"--token", "T", "--version"}))
                    .WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                Console.SetOut(console);
            }

            // other tests' loggers may write to the console meanwhile
            Assert.Contains(output.ToString().Split(Environment.NewLine), line => line == "csharp-agent 1.0.0.0");
        }
    }
}
