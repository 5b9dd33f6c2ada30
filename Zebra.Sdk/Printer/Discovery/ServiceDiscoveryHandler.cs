/*
 * Receives each found connection channel during service discovery, then a signal when discovery
 * finishes.
 */
using Zebra.Sdk.Comm;

namespace Zebra.Sdk.Printer.Discovery
{
    public interface ServiceDiscoveryHandler
    {
        void FoundService(ConnectionChannel channel);
        void DiscoveryFinished();
    }
}
