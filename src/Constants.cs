/*
 * Shared string keys: configuration names read from appsettings.json and host configuration, the
 * command-line switch that keeps the host in the console, field names added to forwarded log
 * events, and the SignalR client method name.
 */
namespace Meldanix.Diagnostics.NTService
{
    public class Constants
    {
        public const string APPSETTINGS = "appsettings.json";
        public const string ALLOW_DIAGNOSTICS_CONSOLE = "AllowDiagnosticsConsole";
        public const string ALLOW_FORWARDING = "AllowForwarding";
        public const string CONSOLE_KEY = "--console";
        public const string BINDIP_KEY = "BindIP";
        public const string PORT_KEY = "Port";
        public const string LOG_LEVEL = "LogLevel";
        public const string PROFILE = "Profile";
        public const string FORWARDED_BY = "ForwardedBy";
        /// <summary>
        /// The hub and the forwarder both broadcast under this name, so console clients must
        /// subscribe to it.
        /// </summary>
        public const string RECEIVE_MESSAGE = "ReceiveMessage";
        // "Profile": "diagnostics.forwarder": In a loop. Bad for performance and logging.
        public const string FORWARDER_PROFILE = "diagnostics.forwarder";
    }
}
