/*
 * Entry point: parses command-line options and, when asked, prints the assembly version and exits.
 * Otherwise it starts a HubClient for agent type "plc" backed by SimulatedPlcCreator and blocks in
 * Run. AgentLogging supplies the loggers used across the agent.
 */
using System;
using System.Collections.Generic;
using CommandLine;
using Microsoft.Extensions.Logging;

namespace common_agent
{
    public class Options
    {
        [Option('t', "token", Required = false, HelpText = "token of this agent")]
        public string Token { get; set; }

        [Option('g', "gateway", Default="127.0.0.1:9090", Required = false, HelpText = "Ip of IoTHub gateway module this agent is supposed to connect to")]
        public string Gateway { get; set; }

        [Option("version", Required = false, HelpText = "Will print the agent version and quit")]
        public bool Version { get; set; }
    }
    
    public static class Program
    {
        // the agent type the gateway knows this agent by
        private const string AgentType = "plc";

        public static void Main(string[] args)
        {
            // Automatic version handling is turned off so --version reaches the handler below;
            // help and parse errors go to standard error.
            new Parser(settings => { settings.AutoVersion = false; settings.HelpWriter = Console.Error; })
                .ParseArguments<Options>(args).WithParsed(options =>
                {
                    if (options.Version)
                    {
                        Console.WriteLine("csharp-agent " + typeof(Program).Assembly.GetName().Version);
                        return;
                    }

                    var config = new Dictionary<string, object> {{HubClient.TypeKey, AgentType}};
                    new HubClient(options.Gateway, options.Token, config, new SimulatedPlcCreator()).Run();
                });
        }
    }

    public static class AgentLogging
    {
        /// <summary>
        /// One factory shared by every logger, writing to the console and to debug output.
        /// </summary>
        [Obsolete]
        private static ILoggerFactory LoggerFactory { get; } = new LoggerFactory().AddConsole().AddDebug();
        [Obsolete]
        public static ILogger CreateLogger<T>() => LoggerFactory.CreateLogger<T>();
    }
}
