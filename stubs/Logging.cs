// Stand-in for the host scanner's logging: a console logger on standard error, and spans that are only logged (no tracing agent).
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Abstractions.Interfaces
{
    public interface IExtendedLogger
    {
        void Debug(string message, object data = null);
        void Info(string message);
        void Warning(string message);
        void Error(string message, Exception exception = null);
    }

    public sealed class ConsoleLogger : IExtendedLogger
    {
        public void Debug(string message, object data = null) =>
            Write("DEBUG", data == null ? message : $"{message} {JsonConvert.SerializeObject(data)}");

        public void Info(string message) => Write("INFO", message);

        public void Warning(string message) => Write("WARN", message);

        public void Error(string message, Exception exception = null) =>
            Write("ERROR", exception == null ? message : $"{message}{Environment.NewLine}{exception}");

        private static void Write(string level, string message) => Console.Error.WriteLine($"[{level}] {message}");
    }
}

namespace Peldera.Logging.Apm.Extensions
{
    public static class SpanExtensions
    {
        public static async Task<T> CaptureSpanAsync<T>(this IExtendedLogger logger, string name, Func<Task<T>> func, string type)
        {
            logger.Debug($"Span start: {type} {name}");
            try
            {
                return await func();
            }
            finally
            {
                logger.Debug($"Span end: {type} {name}");
            }
        }
    }
}
