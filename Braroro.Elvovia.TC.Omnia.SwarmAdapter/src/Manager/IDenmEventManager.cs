/*
 * Sends a single SwarmEvent and reports the outcome as a bool.
 */
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public interface IDenmEventManager
    {
        bool SendEvent(SwarmEvent swarmEvent);
    }
}
