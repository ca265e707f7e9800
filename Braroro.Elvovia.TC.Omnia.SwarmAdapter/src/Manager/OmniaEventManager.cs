/*
 * Turns a swarm event into an Omnia event, checks its required fields, sends it through the REST
 * client and reports the outcome as an insert response. It can also look up an existing Omnia
 * event by code. In SendEvent, mapping and validation either yield an event or null, and null
 * skips the send. The send result is wrapped in an EventResponse whose flags decide between
 * filling the insert response and logging why it failed. The mapper and the REST client are the
 * only shared state, and both must be given at construction.
 */
using OmniaServer.DataLayer.V4.Events;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public class OmniaEventManager : IOmniaEventManager
    {
        private readonly IMapperResolver mapper;

        private readonly IEventRestClient eventRestClient;

        public OmniaEventManager(IMapperResolver mapper, IEventRestClient eventRestClient)
        {
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.eventRestClient = eventRestClient ?? throw new ArgumentNullException(nameof(eventRestClient));
        }

        /// <summary>
        /// Returns a new response object each time; IsSent stays false unless the client returned a
        /// report with no errors and a non-blank event code. When mapping or validation yields
        /// null, the default response comes back and the reason has already been logged during
        /// mapping.
        /// </summary>
        public OmniaResponseOnInsert SendEvent(SwarmEvent swarmEvent)
        {
            OmniaResponseOnInsert omniaResponseOnInsert = new OmniaResponseOnInsert();
            try
            {
                Event newEvent = MapSwarmEventToOmniaEvent(swarmEvent);
                if (newEvent != null)
                {
                    EventResponse response = SendEventToOmnia(newEvent);

                    // IsValidEvent is set only by SendEventToOmnia, so a report alone is not
                    // enough; an exception path leaves Report null and lands in the else branch.
                    if (response.IsValidEvent && response.Report != null)
                    {
                        omniaResponseOnInsert.EventCode = response.Report.EvtCode;
                        omniaResponseOnInsert.EventTitle = response.Report.EvtTitle;
                        omniaResponseOnInsert.IsSent = true;
                        Logger.Info("Event successfully sent to omnia. SwarmEvent: " + swarmEvent.GUID + " - EventCode: " + omniaResponseOnInsert.EventCode);
                    }
                    else
                    {
                        ManageBadRequest(response, swarmEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything thrown above ends here instead of reaching the caller; the response
                // keeps its defaults, so the caller sees IsSent false.
                Logger.Warn("Error on sending SwarmEvent " + swarmEvent.GUID + " to omnia", ex);
            }

            return omniaResponseOnInsert;
        }

        /// <summary>
        /// The lookup uses the swarm event's EventCode. A null collection, a null list or an empty
        /// list all give null, otherwise the first event is returned. Client exceptions are not
        /// caught here.
        /// </summary>
        public Event FindEventOnOmnia(SwarmEvent swarmEvent)
        {
            EventCollection findedEvents = eventRestClient.Get(swarmEvent.EventCode);

            if (findedEvents == null || findedEvents.Events == null || findedEvents.Events.Count == 0)
            {
                Logger.Debug("Event " + swarmEvent.EventCode + " not found on Omnia. Delete swarmEvent " + swarmEvent.GUID);
                return null;
            }

            return findedEvents.Events.FirstOrDefault();
        }


        #region private methods

        /// <summary>
        /// Runs in two stages, each with its own log message. A mapper exception or a null mapping
        /// result returns null before validation. Only MappingException from validation is caught;
        /// any other exception propagates to SendEvent's handler.
        /// </summary>
        private Event MapSwarmEventToOmniaEvent(SwarmEvent swarmEvent)
        {
            Event omniaEvent = null;
            try
            {
                omniaEvent = mapper.Map<Event>(swarmEvent);
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on mapping swarmEvent '" + swarmEvent.GUID + "' to omniaEvent. Ex: " + ex.Message);
            }

            if (omniaEvent == null)
            {
                return null;
            }

            try
            {
                ValidateOmniaEvent(omniaEvent);
                return omniaEvent;
            }
            catch (MappingException ex)
            {
                Logger.Warn("Error on mapping swarmEvent '" + swarmEvent.GUID + "' to omniaEvent: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Checks the rules in order and throws a MappingException on the first one that fails, so
        /// only one problem is reported per event. An Id of -1 for type or subtype, and "-1" for
        /// classification, count as unmapped values and are rejected.
        /// </summary>
        private void ValidateOmniaEvent(Event omniaEvent)
        {
            if (String.IsNullOrWhiteSpace(omniaEvent.Description))
            {
                throw new MappingException("omniaEvent.Description is null or empty");
            }
            if (omniaEvent.Category == null || omniaEvent.Category.Type == null || omniaEvent.Category.Subtype == null)
            {
                throw new MappingException("omniaEvent.Category not valid");
            }
            if (omniaEvent.Category.Type.Id == -1 || omniaEvent.Category.Subtype.Id == -1)
            {
                throw new MappingException("omniaEvent.Type and subtype not valid. Type: " + omniaEvent.Category.Type.Id + " - Subtype: " + omniaEvent.Category.Subtype.Id);
            }
            if (omniaEvent.Classification == null || String.IsNullOrWhiteSpace(omniaEvent.Classification.Id))
            {
                throw new MappingException($"omniaEvent.Classification not valid");
            }
            if (omniaEvent.Classification.Id == "-1")
            {
                throw new MappingException("omniaEvent.Classification not valid. Classification.Id: " + omniaEvent.Classification.Id);
            }
            // StartTime is itself nullable and wraps a nullable value, so both levels must be
            // present.
            if (omniaEvent.StartTime == null || !omniaEvent.StartTime.Value.HasValue)
            {
                throw new MappingException("omniaEvent.StartTime not valid");
            }
            if (omniaEvent.Status == null || String.IsNullOrWhiteSpace(omniaEvent.Status.Id))
            {
                throw new MappingException("omniaEvent.Status not valid");
            }
            if (omniaEvent.Source == null)
            {
                throw new MappingException("omniaEvent.Source not valid");
            }
            // The location type must be exactly the string "2", and there must be at least two
            // coordinates. For example, type "2" with coordinates [12.5] fails because the count
            // is 1.
            if (omniaEvent.Location == null || omniaEvent.Location.type != "2" || omniaEvent.Location.geometry == null || omniaEvent.Location.geometry.coordinates == null || omniaEvent.Location.geometry.coordinates.Count < 2)
            {
                throw new MappingException($"omniaEvent.Location not valid");
            }
        }

        /// <summary>
        /// Wraps the single event in an array and takes the first returned report as this event's
        /// result. A ValidationException marks the response as a validation failure. Any other
        /// exception is treated as an unreachable server and sets no flag.
        /// </summary>
        private EventResponse SendEventToOmnia(Event omniaEvent)
        {
            var response = new EventResponse();
            List<Event> eventCollection = new List<Event>()
            {
                omniaEvent
            };

            try
            {
                Logger.Info("Send new event to OmniaServer. Event Description: " + omniaEvent.Description);
                EvtRequestReport report = eventRestClient.Send(eventCollection.ToArray(), true)[0];
                // The report is stored before it is checked, so a rejected report still reaches
                // ManageBadRequest with its errors or HTTP status.
                response.Report = report;

                // For example, a report with no errors but EvtCode "" leaves IsValidEvent false.
                if (report.Errors.Count == 0 && !String.IsNullOrWhiteSpace(report.EvtCode))
                {
                    response.IsValidEvent = true;
                }
            }
            catch (ValidationException ex)
            {
                Logger.Warn("Event not valid, error on validation. Event Description: " + omniaEvent.Description, ex);
                response.ResponseException = new ResponseException(ex.Message, ex);
                response.ResponseException.IsValidationException = true;
            }
            catch (Exception ex)
            {
                Logger.Warn("OmniaServer not reachable, event will send later. Event Description: " + omniaEvent.Description, ex);
                response.ResponseException = new ResponseException(ex.Message, ex);
            }
            return response;
        }

        /// <summary>
        /// Writes one warning, choosing the first matching case. A stored exception comes first,
        /// split into validation versus unreachable. Next come report errors, each appended after "
        /// - ". Last is a blank event code, logged with the HTTP status. If no case matches,
        /// nothing is logged.
        /// </summary>
        private void ManageBadRequest(EventResponse response, SwarmEvent swarmEvent)
        {
            string message = String.Empty;

            if (response.ResponseException != null)
            {
                if(response.ResponseException.IsValidationException)
                {
                    message = "SwarmEvent " + swarmEvent.GUID + " not valid. Error on validation. " + response?.ResponseException?.Message;
                }
                else
                {
                    message = "Omnia server not reachable. SwarmEvent " + swarmEvent.GUID + " will send later";
                }
                Logger.Warn(message + ". " + response?.ResponseException?.Message);
            }
            else if (!response.IsValidEvent && response.Report != null && response.Report.Errors != null && response.Report.Errors.Count > 0)
            {
                message = "SwarmEvent " + swarmEvent.GUID + " not valid.";
                foreach (var msg in response.Report.Errors)
                {
                    message += " - " + msg;
                }

                Logger.Warn(message ?? "");
            }
            else if(!response.IsValidEvent && response.Report != null && String.IsNullOrWhiteSpace(response.Report.EvtCode))
            {
                message = "SwarmEvent " + swarmEvent.GUID + " not valid. " + response.Report.HttpStatus;
                Logger.Warn(message ?? "");
            }
        }
        #endregion
    }
}
