/*
 * A minimal ILogger that writes every message to the console, prefixed with a round-trip ("O")
 * local timestamp and the level. All levels count as enabled, and BeginScope returns null, so no
 * scope is tracked.
 */
using Microsoft.Extensions.Logging;
using System;

namespace velrofen.client
{
    public class Logger : ILogger
    {
        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            Console.WriteLine($"{DateTime.Now.ToString("O")}: {logLevel} {formatter(state, exception)}");
        }
    }

}
