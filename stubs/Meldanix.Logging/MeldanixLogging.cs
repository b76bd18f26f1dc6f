// Stand-in for the maker's Meldanix logging library, which is not served: a logger provider whose
// sink writes each event as one JSON object on one line to standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Meldanix.Logging
{
    public static class MeldanixLoggingExtensions
    {
        public static ILoggingBuilder UseMeldanixLogging(this ILoggingBuilder builder, IConfiguration configuration, string profile)
        {
            return builder.AddProvider(new MeldanixLoggerProvider(profile));
        }

        public static void LogWithExtraValues(this ILogger logger, LogLevel logLevel, string profile, string message, Dictionary<string, object> extraValues)
        {
            var fields = new Dictionary<string, object>(extraValues) { ["Message"] = message, ["Profile"] = profile };
            logger.Log(logLevel, default(EventId), fields, null, (s, e) => message);
        }
    }

    internal class MeldanixLoggerProvider : ILoggerProvider
    {
        private readonly string _profile;

        public MeldanixLoggerProvider(string profile)
        {
            _profile = profile;
        }

        public ILogger CreateLogger(string categoryName) => new MeldanixLogger(_profile);

        public void Dispose()
        {
        }
    }

    internal class MeldanixLogger : ILogger
    {
        private readonly string _profile;

        public MeldanixLogger(string profile)
        {
            _profile = profile;
        }

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var fields = new Dictionary<string, object>();
            if (state is IEnumerable<KeyValuePair<string, object>> values)
            {
                // Text, numbers and collections are written as they are, any other value as its text.
                foreach (var pair in values)
                {
                    var value = pair.Value;
                    fields[pair.Key] = value == null || value is IEnumerable || value.GetType().IsPrimitive ? value : value.ToString();
                }
            }
            fields.TryAdd("Message", formatter(state, exception));
            fields.TryAdd("LogLevel", logLevel.ToString());
            fields.TryAdd("Profile", _profile);

            var context = LoggingContext.Current;
            AddIfSet(fields, nameof(context.ServerIPAddress), context?.ServerIPAddress);
            AddIfSet(fields, nameof(context.TenantId), context?.TenantId);
            AddIfSet(fields, nameof(context.CorrelationId), context?.CorrelationId);
            AddIfSet(fields, "Exception", exception?.ToString());

            Console.Out.WriteLine(JsonConvert.SerializeObject(fields));
        }

        private static void AddIfSet(Dictionary<string, object> fields, string name, string value)
        {
            if (value != null)
            {
                fields.TryAdd(name, value);
            }
        }
    }
}
