/*
 * Turns region-of-interest changes into one stored event per region and pushes every change to
 * Omnia and DENM. ReceiveEvent and SyncEvents both take one static lock, open a SwarmContext on
 * the configured SQLite string, edit tracked SwarmEvent rows and save once at the end. Deliver
 * sends only the side whose flag is still false and records the replies; NewSwarmEvent fills a
 * fresh row from the node's configured item.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    /// <summary>
    /// Keeps one event per region in the local store: an occupied region opens it, in place of an
    /// ended one, and a vacant one ends it. Each change is sent to Omnia and to DENM, and the event stays stored until both
    /// have its last change; SyncEvents resends what was not delivered.
    /// </summary>
    public class SwarmEventManager : ISwarmEventManager
    {
        /// <summary>
        /// Static, so all instances share it: a received event and a sync never edit the store at
        /// once.
        /// </summary>
        private static readonly SemaphoreSlim eventLock = new SemaphoreSlim(1, 1);
        private readonly ISwarmConfig swarmConfig;
        private readonly IItemsMapperConfig itemsMapperConfig;
        private readonly IOmniaEventManager omniaEventManager;
        private readonly IDenmEventManager denmEventManager;

        public SwarmEventManager(ISwarmConfig swarmConfig, IItemsMapperConfig itemsMapperConfig, IOmniaEventManager omniaEventManager, IDenmEventManager denmEventManager)
        {
            this.swarmConfig = swarmConfig ?? throw new ArgumentNullException(nameof(swarmConfig));
            this.itemsMapperConfig = itemsMapperConfig ?? throw new ArgumentNullException(nameof(itemsMapperConfig));
            this.omniaEventManager = omniaEventManager ?? throw new ArgumentNullException(nameof(omniaEventManager));
            this.denmEventManager = denmEventManager ?? throw new ArgumentNullException(nameof(denmEventManager));
        }

        public async Task ReceiveEvent(EventDto eventDto)
        {
            await eventLock.WaitAsync();
            try
            {
                using (var context = new SwarmContext(this.swarmConfig.SqliteConnectionString))
                {
                    var swarmEvent = await context.SwarmEvents.FindAsync(eventDto.GUID);
                    // Occupied on an ended row: every value is overwritten by a fresh event, so
                    // EndTime, EventCode and both flags return to null and false under the same
                    // key.
                    if (eventDto.State == State.Occupied && swarmEvent?.EndTime != null)
                    {
                        context.Entry(swarmEvent).CurrentValues.SetValues(this.NewSwarmEvent(eventDto));
                    }
                    else if (eventDto.State == State.Occupied && swarmEvent == null)
                    {
                        swarmEvent = this.NewSwarmEvent(eventDto);
                        context.SwarmEvents.Add(swarmEvent);
                    }
                    else if (eventDto.State == State.Vacant && swarmEvent != null && swarmEvent.EndTime == null)
                    {
                        // Flags reset so the end is sent again to both receivers.
                        swarmEvent.EndTime = eventDto.Timestamp;
                        swarmEvent.UpdateTime = eventDto.Timestamp;
                        swarmEvent.IsSent = false;
                        swarmEvent.IsSentDenm = false;
                    }
                    else
                    {
                        // Occupied on an open row, Vacant with no row or an ended one, or any
                        // other State: nothing is sent or saved.
                        Logger.Debug($"No change for SwarmEvent {eventDto.GUID}. State: {eventDto.State}");
                        return;
                    }

                    // Deliver precedes the save so its flags and event code are written with the
                    // change; an exception here skips the save.
                    this.Deliver(swarmEvent);
                    await context.SaveChangesAsync();
                }
            }
            finally
            {
                eventLock.Release();
            }
        }

        public async Task SyncEvents()
        {
            await eventLock.WaitAsync();
            try
            {
                using (var context = new SwarmContext(this.swarmConfig.SqliteConnectionString))
                {
                    // ToList loads every row first, so rows can be removed inside the loop.
                    foreach (var swarmEvent in context.SwarmEvents.ToList())
                    {
                        try
                        {
                            // A row that got an Omnia event code but is no longer found there is
                            // dropped without further sending, DENM included.
                            if (swarmEvent.EventCode != null && this.omniaEventManager.FindEventOnOmnia(swarmEvent) == null)
                            {
                                context.SwarmEvents.Remove(swarmEvent);
                                continue;
                            }

                            this.Deliver(swarmEvent);
                            // Open rows stay after delivery; only an ended row whose end reached
                            // both receivers is deleted.
                            if (swarmEvent.EndTime.HasValue && swarmEvent.IsSent && swarmEvent.IsSentDenm)
                            {
                                Logger.Debug($"SwarmEvent {swarmEvent.GUID} ended and delivered. Delete it");
                                context.SwarmEvents.Remove(swarmEvent);
                            }
                        }
                        catch (Exception ex)
                        {
                            // One failing row is logged and skipped; the save below still writes
                            // the other rows' changes.
                            Logger.Warn($"Error on sync SwarmEvent {swarmEvent.GUID}", ex);
                        }
                    }

                    await context.SaveChangesAsync();
                }
            }
            finally
            {
                eventLock.Release();
            }
        }

        /// <summary>
        /// The node's item gives the position and the event codes; without one they stay -1 and
        /// null, which the managers' validation refuses.
        /// </summary>
        private SwarmEvent NewSwarmEvent(EventDto eventDto)
        {
            // The first item with a matching NodeID is used; a null Items list gives none.
            var item = this.itemsMapperConfig.Items?.FirstOrDefault(x => x.NodeID == eventDto.NodeID);
            // Position falls back to 0, 0 for an unknown node; EndTime, EventCode and both flags
            // keep null and false, so the event starts open and unsent.
            return new SwarmEvent
            {
                GUID = eventDto.GUID,
                Description = eventDto.Description,
                NodeID = eventDto.NodeID,
                StartTime = eventDto.Timestamp,
                UpdateTime = eventDto.Timestamp,
                X = item?.Coordinates?.X ?? 0,
                Y = item?.Coordinates?.Y ?? 0,
                Type = item?.Type ?? -1,
                SubType = item?.SubType ?? -1,
                Severity = item?.Severity ?? -1,
                Cause = item?.Cause,
                SubCause = item?.SubCause,
                InformationQuality = item?.InformationQuality,
            };
        }

        private void Deliver(SwarmEvent swarmEvent)
        {
            if (!swarmEvent.IsSent)
            {
                // A reply with IsSent false leaves the flag false, so the next sync retries.
                var response = this.omniaEventManager.SendEvent(swarmEvent);
                if (response.IsSent)
                {
                    swarmEvent.EventCode = response.EventCode;
                    swarmEvent.IsSent = true;
                }
            }

            if (!swarmEvent.IsSentDenm)
            {
                // DENM is tried whatever Omnia answered; its flag is the bool returned.
                swarmEvent.IsSentDenm = this.denmEventManager.SendEvent(swarmEvent);
            }
        }
    }
}
