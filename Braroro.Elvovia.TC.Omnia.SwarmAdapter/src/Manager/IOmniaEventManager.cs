using OmniaServer.DataLayer.V4.Events;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    /// <summary>
    /// Sends camera events to the central server and looks them up there by event code.
    /// </summary>
    public interface IOmniaEventManager
    {
        OmniaResponseOnInsert SendEvent(SwarmEvent swarmEvent);
        Event FindEventOnOmnia(SwarmEvent swarmEvent);
    }
}
