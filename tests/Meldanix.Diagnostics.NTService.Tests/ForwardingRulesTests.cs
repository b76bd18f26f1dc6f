/*
 * Unit tests for the forwarding rules: how posted text is split into events, how a message's
 * fields are chosen, and how MessageForwarder.ForwardViaLogging turns each event into a logger
 * call. Each forwarding test builds its forwarder through Forwarder, which resets the shared
 * LoggingContext.Current first and hands in a RecordingLogger whose entries the test then checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meldanix.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldanix.Diagnostics.NTService.Tests
{
    public class ForwardingRulesTests
    {
        /// <summary>
        /// Logger handed to MessageForwarder that keeps each call's level and state; a state that
        /// is not a Dictionary&lt;string, object&gt; is recorded as null.
        /// </summary>
        private class RecordingLogger : ILogger<MessageForwarder>
        {
            /// <summary>
            /// When set, the next Log call throws and clears the flag, so only that one call fails
            /// and later calls are recorded as usual.
            /// </summary>
            public bool ThrowNext;
            public readonly List<(LogLevel level, Dictionary<string, object> fields)> Entries = new List<(LogLevel, Dictionary<string, object>)>();

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (ThrowNext)
                {
                    ThrowNext = false;
                    throw new InvalidOperationException("sink down");
                }
                Entries.Add((logLevel, state as Dictionary<string, object>));
            }
        }

        private static (MessageForwarder forwarder, RecordingLogger logger, string serverIP) Forwarder(bool allowForwarding = true)
        {
            // A fresh context, so that serverIP below is read from the same object the forwarder
            // will read its IP from.
            LoggingContext.Current = new LoggingContext();
            var serverIP = LoggingContext.Current.ServerIPAddress;
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { { Constants.ALLOW_FORWARDING, allowForwarding.ToString() } })
                .Build();
            var logger = new RecordingLogger();
            return (new MessageForwarder(configuration, null, logger), logger, serverIP);
        }

        [Fact]
        public void DeserializeEvents_ReadsArrayAndEventsObject_ElseRawText()
        {
            // A top-level array gives one event per element, and an object with an events array
            // gives that array's elements. Plain text, an object without events and broken JSON
            // each come back as one event whose Message is the whole input.
            Assert.Equal(new object[] { "a", "b" },
                ParsingUtilities.DeserializeEvents("[{\"Message\":\"a\"},{\"Message\":\"b\"}]").Select(e => e["Message"]));
            Assert.Equal("c", ParsingUtilities.DeserializeEvents("{\"events\":[{\"Message\":\"c\"}]}").Single()["Message"]);
            foreach (var raw in new[] { "plain text", "{\"other\":1}", "[not json" })
            {
                Assert.Equal(raw, ParsingUtilities.DeserializeEvents(raw).Single()["Message"]);
            }
        }

        [Fact]
        public void GetMessageFields_PrefersRenderedMessage_ReadsNestedJson_KeepsEventOnFailure()
        {
            // When both RenderedMessage and Message hold JSON, RenderedMessage is the one parsed.
            var both = new Dictionary<string, object> { { "RenderedMessage", "{\"Message\":\"r\"}" }, { "Message", "{\"Message\":\"m\"}" } };
            Assert.Equal("r", ParsingUtilities.GetMessageFields(both)["Message"]);

            var nested = new Dictionary<string, object> { { "Message", "{\"Message\":\"n\",\"Profile\":\"p\"}" } };
            // The nested JSON's own fields become the result, so its Profile is read under
            // Constants.PROFILE.
            Assert.Equal("p", ParsingUtilities.GetMessageFields(nested)[Constants.PROFILE]);

            foreach (var text in new[] { "{\"broken", "plain" })
            {
                var logEvent = new Dictionary<string, object> { { "Message", text } };
                // Text that is not a whole JSON object gives back the very same dictionary
                // instance, not a copy.
                Assert.Same(logEvent, ParsingUtilities.GetMessageFields(logEvent));
            }
        }

        [Fact]
        public void ForwardViaLogging_SetsLevelAndProfile_SkipsEventsForwardedHere()
        {
            var (forwarder, logger, serverIP) = Forwarder();
            // Six events: l already names this server in ForwardedBy and must be skipped, while o
            // was forwarded only by another server.
            forwarder.ForwardViaLogging("[{\"Message\":\"w\",\"LogLevel\":\"Warning\"},{\"Message\":\"m\"}," +
                                        "{\"Message\":\"n\",\"LogLevel\":null},{\"Message\":\"v\",\"LogLevel\":\"Verbose\",\"Profile\":\"p\"}," +
                                        $"{{\"Message\":\"l\",\"ForwardedBy\":[\"{serverIP}\"]}},{{\"Message\":\"o\",\"ForwardedBy\":[\"other\"]}}]");

            var entries = logger.Entries.ToDictionary(e => (string)e.fields["Message"]);
            Assert.Equal(new[] { "w", "m", "n", "v", "o" }, entries.Keys);
            Assert.Equal(LogLevel.Warning, entries["w"].level);
            Assert.Equal(LogLevel.Information, entries["m"].level);
            // A missing or null LogLevel is filled in with the enum value Information itself, not
            // its text.
            Assert.Equal(LogLevel.Information, entries["m"].fields[Constants.LOG_LEVEL]);
            Assert.Equal(LogLevel.Information, entries["n"].fields[Constants.LOG_LEVEL]);
            // Verbose is not a LogLevel name, so the call goes out at Information while the field
            // keeps the original text.
            Assert.Equal(LogLevel.Information, entries["v"].level);
            Assert.Equal("Verbose", entries["v"].fields[Constants.LOG_LEVEL]);
            Assert.Equal("undefined", entries["w"].fields[Constants.PROFILE]);
            Assert.Equal("p", entries["v"].fields[Constants.PROFILE]);
            // This server's IP is added alongside the earlier ForwardedBy entry, held as a set.
            Assert.Equal(new HashSet<string> { "other", serverIP }, entries["o"].fields[Constants.FORWARDED_BY]);

            var (off, offLogger, _) = Forwarder(allowForwarding: false);
            off.ForwardViaLogging("[{\"Message\":\"w\"}]");
            Assert.Empty(offLogger.Entries);
        }

        [Fact]
        public void ForwardViaLogging_ReportsLoggingFailureUnderForwarderProfile()
        {
            var (forwarder, logger, _) = Forwarder();
            // Makes the logging of event x throw, so nothing is recorded for it.
            logger.ThrowNext = true;

            forwarder.ForwardViaLogging("{\"events\":[{\"Message\":\"x\"}]}");

            // The single entry is the forwarder's own report: level Error under FORWARDER_PROFILE,
            // with the thrown exception and the failed event's fields attached.
            var (level, fields) = logger.Entries.Single();
            Assert.Equal(LogLevel.Error, level);
            Assert.Equal(Constants.FORWARDER_PROFILE, fields[Constants.PROFILE]);
            Assert.Equal("sink down", ((Exception)fields["Exception"]).Message);
            Assert.Equal("x", ((Dictionary<string, object>)fields["FailedMessage"])["Message"]);
        }
    }
}
