/*
 * Asynchronous contract: receive one EventDto, and separately sync events without arguments.
 */
using System.Threading.Tasks;

using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public interface ISwarmEventManager
    {
        Task ReceiveEvent(EventDto eventDto);
        Task SyncEvents();
    }
}
