// Stands in for the maker's Omnia server gateway and data-layer models: the event REST client on HttpClient, the V3/V4 event models and the archive asset DTOs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using Newtonsoft.Json;
using OmniaServer.DataLayer.V4.Events;

namespace OmniaServer.DataLayer.V3.Events
{
    public class Type
    {
        public int Id { get; set; }
    }

    public class Subtype
    {
        public int Id { get; set; }
    }

    public class Category
    {
        public Type Type { get; set; }
        public Subtype Subtype { get; set; }
    }

    public class Classification
    {
        public string Id { get; set; }
    }

    public class StartTime
    {
        public DateTime? Value { get; set; }
    }

    public class EndTime
    {
        public DateTime? Value { get; set; }
    }

    public class UpdateTime
    {
        public DateTime? Value { get; set; }
    }

    public class Source
    {
        public string Processor { get; set; }
        public string Delegate { get; set; }
    }

    public class Geometry
    {
        public List<float> coordinates { get; set; }
    }

    public class Location
    {
        public string type { get; set; }
        public Geometry geometry { get; set; }
    }

    public class Parameter
    {
    }
}

namespace OmniaServer.DataLayer.V4.Events
{
    public class Status
    {
        public string Id { get; set; }
    }

    public class Event
    {
        public string EventCode { get; set; }
        public string Description { get; set; }
        public V3.Events.Category Category { get; set; }
        public V3.Events.Classification Classification { get; set; }
        public V3.Events.StartTime StartTime { get; set; }
        public V3.Events.EndTime EndTime { get; set; }
        public V3.Events.UpdateTime UpdateTime { get; set; }
        public Status Status { get; set; }
        public V3.Events.Source Source { get; set; }
        public bool Published { get; set; }
        public V3.Events.Location Location { get; set; }
        public List<string> Notes { get; set; }
        public List<V3.Events.Parameter> Parameters { get; set; }
    }

    public class EventCollection
    {
        public List<Event> Events { get; set; }
    }

    public class EvtRequestReport
    {
        public string EvtCode { get; set; }
        public string EvtTitle { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public HttpStatusCode HttpStatus { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events
{
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }

    public interface IEventRestClient
    {
        /// <summary>
        /// Posts the events and gives one report per event. With validate, an answer of 400 Bad
        /// Request throws ValidationException.
        /// </summary>
        EvtRequestReport[] Send(Event[] events, bool validate);

        /// <summary>The events stored under the code; none when the server does not know it.</summary>
        EventCollection Get(string eventCode);
    }

    public class EventRestClientConfig
    {
        /// <summary>The event API address, ending with "/".</summary>
        public string EventsUrl { get; set; }
    }

    public class EventRestClient : IEventRestClient
    {
        private readonly HttpClient client;

        public EventRestClient(EventRestClientConfig config)
        {
            client = new HttpClient { BaseAddress = new Uri((config ?? throw new ArgumentNullException(nameof(config))).EventsUrl) };
        }

        public EvtRequestReport[] Send(Event[] events, bool validate)
        {
            var content = new StringContent(JsonConvert.SerializeObject(events), Encoding.UTF8, "application/json");
            var response = client.PostAsync(string.Empty, content).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (validate && response.StatusCode == HttpStatusCode.BadRequest)
            {
                throw new ValidationException(body);
            }

            if (!response.IsSuccessStatusCode)
            {
                return events.Select(e => new EvtRequestReport { EvtCode = e.EventCode, HttpStatus = response.StatusCode, Errors = new List<string> { body } }).ToArray();
            }

            var reports = JsonConvert.DeserializeObject<EvtRequestReport[]>(body);
            foreach (var report in reports)
            {
                report.HttpStatus = response.StatusCode;
            }

            return reports;
        }

        public EventCollection Get(string eventCode)
        {
            var response = client.GetAsync(Uri.EscapeDataString(eventCode)).GetAwaiter().GetResult();
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new EventCollection { Events = new List<Event>() };
            }

            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<EventCollection>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
    }
}

namespace Braroro.Elvovia.TC.Omnia.OmniaServerGateway
{
    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseOmniaServerGateway(this IDependencyFactory dependencyFactory)
        {
            return dependencyFactory.RegisterConfig<EventRestClientConfig, EventRestClientConfig>()
                .RegisterTypeAsSingleton<IEventRestClient, EventRestClient>();
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive
{
    /// <summary>Fields that detection units and detectors share.</summary>
    public class BaseParameterDto
    {
        public int Id { get; set; }
        public string GUID { get; set; }
        public string AssetSystemUid { get; set; }
        public string Description { get; set; }
        public string ExternalId { get; set; }
        public string ExternalCode { get; set; }
        public string DeviceType { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.DetectionUnit
{
    public class DetectionUnitDto : BaseParameterDto
    {
        public int ParameterId { get; set; }
        public double WGS84Latitude { get; set; }
        public double WGS84Longitude { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.Detector
{
    public class DetectorDto : BaseParameterDto
    {
        public int DetectionUnitId { get; set; }
        public int? ProgressId { get; set; }
        public int AreaId { get; set; }
    }
}
