// Stand-in for the maker's Meldanix logging library, which is not served: the logging context,
// with only the members that the service calls.
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Meldanix.Logging
{
    /// <summary>
    /// Fields added to every event; a plain new context holds this machine's IP address.
    /// </summary>
    public class LoggingContextBase
    {
        private static readonly string MachineIPAddress = Dns.GetHostAddresses(Dns.GetHostName())
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString();

        public LoggingContextBase()
        {
            CachedServerIPAddress = MachineIPAddress;
            ServerIPAddress = CachedServerIPAddress;
        }

        public string ServerIPAddress { get; set; }
        public string CachedServerIPAddress { get; set; }
        public string TenantId { get; set; }
        public string CorrelationId { get; set; }
    }

    public class LoggingContext : LoggingContextBase
    {
        /// <summary>
        /// The process-wide context that the loggers read.
        /// </summary>
        public static LoggingContextBase Current { get; set; } = new LoggingContext();
    }
}
