using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldanix.Diagnostics.NTService
{
    // Provides tools for message deserializtion and alteration.
    public class ParsingUtilities
    {
        // For deserailization of nested messages.
        internal static Dictionary<string, object> GetMessageFields(Dictionary<string, object> logEvent)
        {
            // Check for Message or RenderedMessage; break on both.
            if (!logEvent.TryGetValue("RenderedMessage", out var msg))
            {
                logEvent.TryGetValue("Message", out msg);
            }

            var message = msg?.ToString();
            try
            {
                // Only text starting with {" is treated as nested JSON, and a parse failure
                // returns the outer event.
                if (message?.StartsWith("{\"") == true)
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, object>>(message);
                }
                else
                {
                    return logEvent;
                }
            }
            catch
            {
                return logEvent;
            }
        }

        // For deserialization of single messages and the "events" object.
        // If deserialization fails, send the message as is.
        internal static Dictionary<string, object>[] DeserializeEvents(string messageText)
        {
            try
            {
                // Array/batch directly into Events[]
                if (messageText[0] == '[')
                {
                    return JArray.Parse(messageText).ToObject<Dictionary<string, object>[]>();
                }
                // Object with Event[]
                else
                {
                    // An object with no events key gives a null token, and the call on it throws,
                    // so the raw text becomes the Message.
                    var eventsToken = JObject.Parse(messageText)["events"];
                    return eventsToken.ToObject<Dictionary<string, object>[]>();
                }
            }
            catch
            {
                return new Dictionary<string, object>[] 
                    { new Dictionary<string,object>() { { "Message", messageText} } };
            }
        }
    }
}
