/*
 * Forwarding contract: one entry point plus the SignalR and logging routes it combines.
 */
using System.Threading.Tasks;

namespace Meldanix.Diagnostics.NTService
{
    public interface IMessageForwarder
    {
        Task ForwardMessage(string message);
        Task ForwardViaSignalR(string message);
        void ForwardViaLogging(string message);
    }
}
