/*
 * Forwards a swarm event to the Denm REST service and tells the caller whether the event can be
 * discarded. SendEvent maps the event, fills in a default validity and end time, checks the
 * required fields, and posts the result as JSON. A return of true means the event was delivered or
 * can never be delivered; false means keep it and retry later. Mapping and validation failures
 * turn into a null result, while transport errors reach SendEvent as exceptions that it logs. The
 * REST client is created on the first send and reused afterwards.
 */
using Newtonsoft.Json;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.Rest;
using Braroro.Elvovia.TC.Libs.Rest.Microsoft;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Denm;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Exceptions;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using System;
using System.Net;
using System.Net.Http;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public class DenmEventManager : IDenmEventManager
    {
        private readonly ISwarmConfig swarmConfig;
        private readonly IMapperResolver mapper;
        private readonly IJsonSerializer jsonSerializer;
        /// <summary>
        /// Created lazily by SendEventToDenm from denmRestClientConfig and then kept for every
        /// later send.
        /// </summary>
        private IRestClient? restClient;
        private readonly IDenmRestClientConfig denmRestClientConfig;

        public DenmEventManager(ISwarmConfig swarmConfig, IMapperResolver mapper, IJsonSerializer jsonSerializer, IDependencyResolver resolver, IDenmRestClientConfig denmRestClientConfig)
        {
            this.swarmConfig = swarmConfig ?? throw new ArgumentNullException(nameof(swarmConfig));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.jsonSerializer = jsonSerializer ?? throw new ArgumentNullException(nameof(jsonSerializer));
            this.denmRestClientConfig = denmRestClientConfig ?? throw new ArgumentNullException(nameof(denmRestClientConfig));
        }

        /// <summary>
        /// Returns true when the caller can forget the event (sent, accepted, or permanently
        /// rejected) and false when it should be kept for retry. No exception escapes: the catches
        /// below log and leave the result false.
        /// </summary>
        public bool SendEvent(SwarmEvent swarmEvent)
        {
            bool returnValue = false;

            try
            {

                EventDenm? eventDenm = MapSwarmEventToEventDenm(swarmEvent);

                if (eventDenm != null)
                {
                    returnValue = SendEventToDenm(swarmEvent, eventDenm);
                }
                else
                {
                    // An event that cannot be mapped or validated is dropped: a retry would fail
                    // the same way.
                    returnValue = true;
                }
            }
            catch (TimeoutException ex)
            {

                Logger.Warn($"Denm Request timeout, event will send later. SwarmEvent: { swarmEvent.GUID }. Ex: { ex.Message }");
            }
            catch (Exception ex)
            {
                //The config endpoint Denm is not reachable, store the event and retry later
                string logMessage = string.Empty;

                // Both branches only change the log text. A request cancelled by a timeout shows
                // up as an OperationCanceledException inside the caught exception, and the result
                // is false either way.
                if (ex.InnerException != null && ex.InnerException is OperationCanceledException)
                {
                    logMessage = $"Denm Request timeout. SwarmEvent: { swarmEvent.GUID }. Ex: { ex.Message }";
                }
                else
                {
                    logMessage = $"Denm service not reachable, event will send later. SwarmEvent: { swarmEvent.GUID }";
                }

                Logger.Warn(logMessage, ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns null when the event cannot be mapped or fails validation; SendEvent then returns
        /// true without contacting the service.
        /// </summary>
        private EventDenm? MapSwarmEventToEventDenm(SwarmEvent swarmEvent)
        {
            EventDenm? eventDenm = null;

            try
            {
                // Any exception from the mapper is logged and swallowed, which leaves eventDenm
                // null.
                eventDenm = mapper.Map<EventDenm>(swarmEvent);

            }
            catch
            {
                Logger.Warn($"Error on mapping SwarmEvent '{swarmEvent.GUID}' to EventDenm");
            }

            if (eventDenm == null)
            {
                return null;
            }

            //validate

            try
            {
                // A zero or negative config value falls back to 600. For example, -5 gives 600 and
                // 300 stays 300.
                eventDenm.ValidityDuration = swarmConfig.MessageValidityDuration <= 0 ? 600 : swarmConfig.MessageValidityDuration;

                // Only fills the end time when the mapper left it blank. It is now plus the offset
                // in seconds, with the same fallback to 600: an offset of 0 gives now + 600 s,
                // formatted as a UTC string.
                if (string.IsNullOrWhiteSpace(eventDenm.EndEventTime))
                {
                    eventDenm.EndEventTime = Clock.Now.AddSeconds(swarmConfig.MessageOffsetEndTime <= 0 ? 600 : swarmConfig.MessageOffsetEndTime).ToStringUtc();
                }

                // Runs after the defaults above, so the ValidityDuration check always passes on
                // this path.
                ValidateEventDenm(eventDenm);

                return eventDenm;
            }
            catch (MappingException mappingEx)
            {
                Logger.Warn($"Error on mapping SwarmEvent '{swarmEvent.GUID}' to eventDenm: { mappingEx.Message }");
            }

            return null;
        }

        /// <summary>
        /// Throws a MappingException at the first missing field, checked in this order: EventId,
        /// EventType, EventSubType, EventPosition, then ValidityDuration.
        /// </summary>
        private void ValidateEventDenm(EventDenm eventDenm)
        {
            if (string.IsNullOrWhiteSpace(eventDenm.EventId))
            {
                throw new MappingException("eventDenm.EventId is null or empty");
            }

            if (!eventDenm.EventType.HasValue)
            {
                throw new MappingException("eventDenm.EventType is null");
            }

            if (!eventDenm.EventSubType.HasValue)
            {
                throw new MappingException("eventDenm.EventSubType is null");
            }

            if (eventDenm.EventPosition == null)
            {
                throw new MappingException("eventDenm.EventPosition is null");
            }

            if (eventDenm.ValidityDuration <= 0)
            {
                throw new MappingException($"eventDenm.ValidityDuration not valid: {eventDenm.ValidityDuration}");
            }
        }

        private bool SendEventToDenm(SwarmEvent swarmEvent, EventDenm eventDenm)
        {
            bool returnValue = false;

            Logger.Info($"Send event to Denm. EventId: { eventDenm.EventId }");

            if (restClient == null)
            {
                restClient = new RestClient(denmRestClientConfig);
            }
            var restRequest = restClient.CreateRequest();

            restRequest.AddHeaderAccept("application/json");

            restRequest.Method = HttpMethod.Post;
            string message = jsonSerializer.Serialize(eventDenm);
            restRequest.AddStringContent(message, "application/json");

            // Transport failures and timeouts throw out of here and are handled in SendEvent.
            var response = restClient.SendRequest(restRequest);

            var statusCode = response.StatusCode;
            // HTTP 200, 201 and 304 all count as delivered.
            if (statusCode == System.Net.HttpStatusCode.OK || statusCode == System.Net.HttpStatusCode.Created || statusCode == System.Net.HttpStatusCode.NotModified)
            {
                returnValue = true;
                Logger.Debug($"SwarmEvent { swarmEvent.GUID } sent to denm");
            }
            else
            {
                Logger.Debug($"SwarmEvent { swarmEvent.GUID } not sent to denm");

                try
                {
                    // For any other status, the body is read as a DenmResponse and its Statustype
                    // decides between dropping and retrying.
                    string content = response.Content.ReadAsString();
                    var res = jsonSerializer.Deserialize<DenmResponse>(content);

                    switch (res.Statustype)
                    {
                        case Statustype.Accepted:
                            returnValue = true;
                            break;
                        case Statustype.EncodeError:
                        case Statustype.BadRequest:
                            returnValue = true;//delete event, no retry
                            break;
                        case Statustype.Timeout:
                            returnValue = false;//retry
                            break;
                        default:
                            returnValue = false;
                            break;
                    }

                    Logger.Warn($"Send Denm - Error with code {response.StatusCode}. Msg: {res.Message}");
                }
                catch { }
            }

            return returnValue;
        }
    }
}
