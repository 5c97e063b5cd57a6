using System;
using Microsoft.Extensions.Logging;

namespace common_agent
{
    public static class Logger
    {
        [Obsolete]
        public static ILoggerFactory LoggerFactory { get; } = new LoggerFactory()
            .AddConsole()
            .AddDebug();

        [Obsolete]
        public static ILogger CreateLogger<T>(LogLevel level)
        {
            return new LoggerFactory()
                .AddConsole(level)
                .AddDebug()
                .CreateLogger<T>();
        }
    }
}
