using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Meldanix.Diagnostics.NTService.Controllers;
using Meldanix.Logging;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldanix.Diagnostics.NTService
{
    public class MessageForwarder : IMessageForwarder
    {
        private readonly IHubContext<ForwarderHub> _hubContext;
        private readonly ILogger _logger;
        private readonly IConfiguration _configuration;
        private readonly string _serverIP;

        public MessageForwarder(IConfiguration configuration, IHubContext<ForwarderHub> hubContext, ILogger<MessageForwarder> logger)
        {
            // Runs once, because the forwarder is registered as a singleton, so the server IP read
            // here is the one stamped into every ForwardedBy set.
            _configuration = configuration;
            _hubContext = hubContext;
            _logger = logger;
            // Read before the context is replaced below; EmptyContext nulls ServerIPAddress, so
            // reading it afterwards would record null in ForwardedBy.
            _serverIP = LoggingContext.Current.ServerIPAddress;

            // Explicitly set the context to empty to avoid adding default fields to our forwarded messages.
            LoggingContext.Current = new EmptyContext();
        }

        public async Task ForwardMessage(string message)
        {
            // Null or empty bodies are dropped without being sent to consoles or logged.
            if (!string.IsNullOrEmpty(message))
            {
                // Avoid type conflicts when forwarding an ISerilogString. The sink looks for
                //   the literal parameterless JToken.ToString() signature and will attempt to 
                //   alter the message structure when forwarding from a Serilog sink.
                await ForwardViaSignalR(message);
                ForwardViaLogging(message);
            }
        }

        /// <summary>
        /// Console forwarding is on unless AllowDiagnosticsConsole is explicitly set to false.
        /// </summary>
        public async Task ForwardViaSignalR(string message)
        {
            // For use with the logging console.
            // For now, we aren't checking or changing any data.
            if (_configuration.GetValue<bool>(Constants.ALLOW_DIAGNOSTICS_CONSOLE, true))
            {
                await _hubContext.Clients.All.SendAsync(Constants.RECEIVE_MESSAGE, message);
            }
        }

        public void ForwardViaLogging(string message)
        {
            // For use with additional sinks.
            // Check for Message or RenderedMessage fields.
            if (_configuration.GetValue<bool>(Constants.ALLOW_FORWARDING, false))
            {
                // Never returns an empty result for unparseable input: it falls back to a single
                // event whose Message is the raw text.
                var logEvents = ParsingUtilities.DeserializeEvents(message);
                foreach (var logEvent in logEvents)
                {
                    // Nested in-message json data adjustments
                    var messageFields = ParsingUtilities.GetMessageFields(logEvent);

                    // Obtain and cast the LogLevel
                    var logLevel = LogLevel.Information;
                    object logLevelObj = null;
                    // A level missing, null or not matching a LogLevel name, e.g. "Verbose", falls
                    // back to Information, and only a missing, null or empty level is written back
                    // into the fields.
                    if (messageFields.TryGetValue(Constants.LOG_LEVEL, out logLevelObj) &&
                        !string.IsNullOrEmpty(logLevelObj?.ToString()) &&
                        Enum.TryParse<LogLevel>(logLevelObj.ToString(), out var parsedLevel))
                    {
                        logLevel = parsedLevel;
                    }
                    else if (string.IsNullOrEmpty(logLevelObj?.ToString()))
                    {
                        messageFields[Constants.LOG_LEVEL] = logLevel;
                    }

                    // See constant declaration
                    messageFields.TryAdd(Constants.PROFILE, "undefined");

                    // Returns true when this server's IP is already in ForwardedBy, so an event
                    // that loops back here is not logged a second time.
                    if (!AttachAndCheckForwardedIP(messageFields))
                    {
                        try
                        {
                            object msgText;

                            // For NLog, USIP, etc., sink.
                            messageFields.TryGetValue("Message", out msgText);
                            // The whole field dictionary is passed as state so sinks can see every
                            // field, while the formatter gives only the Message text, or null if
                            // there is none.
                            _logger.Log(logLevel: logLevel, eventId: default(EventId), state: messageFields, 
                                        exception: null, formatter: (s, e) => msgText?.ToString());
                        }
                        catch (Exception e)
                        {
                            // Tagged with the forwarder profile so the failure report is marked
                            // differently from the forwarded events themselves.
                            _logger.LogWithExtraValues(LogLevel.Error, Constants.FORWARDER_PROFILE, "Exception while forwarding message.", 
                                        new Dictionary<string, object>() {{ "Exception", e},{ "FailedMessage", messageFields}});
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Adds this server's IP to ForwardedBy as a side effect. Only a JArray value is read, so
        /// any other shape is replaced by a new set holding this IP alone.
        /// </summary>
        internal bool AttachAndCheckForwardedIP(Dictionary<string, object> fields)
        {
            HashSet<string> forwardedBy = null;
            if (fields.TryGetValue(Constants.FORWARDED_BY, out var jArray))
            {
                forwardedBy = (jArray as JArray)?.ToObject<HashSet<string>>();
                if (forwardedBy?.Contains(_serverIP) == true)
                {
                    return true;
                }
            }
            forwardedBy = forwardedBy ?? new HashSet<string>();
            forwardedBy.Add(_serverIP);
            fields[Constants.FORWARDED_BY] = forwardedBy;
            return false;
        }

    }
}
