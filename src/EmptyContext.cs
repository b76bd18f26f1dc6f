using Meldanix.Logging;

namespace Meldanix.Diagnostics.NTService 
{
    /// <summary>
    /// Used as the logging context so forwarded events carry only their own fields.
    /// </summary>
    public class EmptyContext : LoggingContextBase
    {
        // No more default values added to logging context.
        public EmptyContext() 
        {
            ServerIPAddress = null;
            CachedServerIPAddress = null;
            TenantId = null;
            CorrelationId = null;
        }
    }
}
