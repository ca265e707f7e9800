/*
 * Builds the object-mapping setup that turns incoming Swarm data into this adapter's measure and
 * event shapes, and moves stored rows in and out of DataRow. Crossing-line readings become
 * MeasureDto and then Measure, and a Measure can be mapped back. Region-of-interest readings
 * become EventDto. SwarmEvent records become either a V4 server Event or an EventDenm message.
 * Database-facing types get DataRow maps in both directions, and DetectionUnitDto and DetectorDto
 * also map to the archive's DetectionUnit and Detector models. The private helpers at the end
 * build the nested objects, times and positions that the event maps call for each object mapped.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Mapper
{
   
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Braroro.Elvovia.TC.Libs.Abstractions;
    using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
    using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive;
    using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.DetectionUnit;
    using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.Detector;
    using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
    using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;
    using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
    using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos;
    using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Denm;
    using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;

    /// <summary>
    /// Holds no state of its own, so every map depends only on its source object and on Clock.Now
    /// at the moment of mapping.
    /// </summary>
    public class Mappings : MapperConfigBase
    {
        /// <summary>
        /// Base-class hook that registers all maps below. The MapFrom lambdas run on each Map call,
        /// not once here.
        /// </summary>
        protected override void OnRegisterMappings()
        {
            // The crossing-line event fills the detector-level fields and the class, direction and
            // time. Node fills the detection-unit fields, so Node and CrossingLineEvent must both
            // be set on the source.
            this.CreateMap<SwarmDto, MeasureDto>()
                .ForMember(m => m.Class, opt => opt.MapFrom(src => src.CrossingLineEvent.Class))
                .ForMember(m => m.DetectioUnitDescription, opt => opt.MapFrom(src => src.Node.Name))
                .ForMember(m => m.DetectioUnitExsternalId, opt => opt.MapFrom(src => src.Node.Id))
                .ForMember(m => m.DetectorDescription, opt => opt.MapFrom(src => src.CrossingLineEvent.LineName))
                .ForMember(m => m.DetectorExsternalId, opt => opt.MapFrom(src => src.CrossingLineEvent.LineId))
                .ForMember(m => m.Direction, opt => opt.MapFrom(src => src.CrossingLineEvent.Direction))
                .ForMember(m => m.MeasurementTime, opt => opt.MapFrom(src => src.CrossingLineEvent.Timestamp));

            // Only renames Class to Type and MeasurementTime to MeasureTime. Id is not listed
            // here, unlike in the reverse map below.
            this.CreateMap<MeasureDto, Measure>()
                .ForMember(m => m.Type, opt => opt.MapFrom(src => src.Class))
                .ForMember(m => m.MeasureTime, opt => opt.MapFrom(src => src.MeasurementTime))
                .ForMember(m => m.Direction, opt => opt.MapFrom(src => src.Direction))
                .ForMember(m => m.DetectioUnitDescription, opt => opt.MapFrom(src => src.DetectioUnitDescription))
                .ForMember(m => m.DetectioUnitExsternalId, opt => opt.MapFrom(src => src.DetectioUnitExsternalId))
                .ForMember(m => m.DetectorDescription, opt => opt.MapFrom(src => src.DetectorDescription))
                .ForMember(m => m.DetectorExsternalId, opt => opt.MapFrom(src => src.DetectorExsternalId));

            // Reverse of the map above, and it also carries Id across, so a Measure read back
            // keeps its identity.
            this.CreateMap<Measure, MeasureDto>()
                .ForMember(m => m.Class, opt => opt.MapFrom(src => src.Type))
                .ForMember(m => m.MeasurementTime, opt => opt.MapFrom(src => src.MeasureTime))
                .ForMember(m => m.Direction, opt => opt.MapFrom(src => src.Direction))
                .ForMember(m => m.DetectioUnitDescription, opt => opt.MapFrom(src => src.DetectioUnitDescription))
                .ForMember(m => m.DetectioUnitExsternalId, opt => opt.MapFrom(src => src.DetectioUnitExsternalId))
                .ForMember(m => m.DetectorDescription, opt => opt.MapFrom(src => src.DetectorDescription))
                .ForMember(m => m.DetectorExsternalId, opt => opt.MapFrom(src => src.DetectorExsternalId))
                .ForMember(m => m.Id, opt => opt.MapFrom(src => src.Id));

            // Class is taken from the first detected object. A null or empty Objects list gives
            // "Unknown", so three objects of classes car, bus and truck yield "car". Timestamp
            // uses the offset's UtcDateTime, which converts it to UTC before it is stored.
            this.CreateMap<SwarmDto, EventDto>()
                .ForMember(m => m.NodeID, opt => opt.MapFrom(src => src.Node.Id))
                .ForMember(m => m.NodeName, opt => opt.MapFrom(src => src.Node.Name))
                .ForMember(m => m.Class, opt => opt.MapFrom(src => src.RegionOfInterestEvent.Objects == null ? "Unknown" : src.RegionOfInterestEvent.Objects.Count > 0 ? src.RegionOfInterestEvent.Objects[0].Class : "Unknown"))
                .ForMember(m => m.GUID, opt => opt.MapFrom(src => src.RegionOfInterestEvent.RoiId))
                .ForMember(m => m.Description, opt => opt.MapFrom(src => src.RegionOfInterestEvent.RoiName))
                .ForMember(m => m.State, opt => opt.MapFrom(src => src.RegionOfInterestEvent.State))
                .ForMember(m => m.Timestamp, opt => opt.MapFrom(src => src.RegionOfInterestEvent.Timestamp.UtcDateTime));

            // When EndTime is null, the sent end time is ten minutes after Clock.Now. Status still
            // receives the raw nullable EndTime, so that case stays "A". Published is always true,
            // and Notes and Parameters are always new empty lists.
            this.CreateMap<SwarmEvent, OmniaServer.DataLayer.V4.Events.Event>()
                .ForMember(m => m.EventCode, opt => opt.MapFrom(src => src.EventCode))
                .ForMember(m => m.Description, opt => opt.MapFrom(src => src.Description))
                .ForMember(m => m.Category, opt => opt.MapFrom(src => this.MapCategory(src.Type, src.SubType)))
                .ForMember(m => m.Classification, opt => opt.MapFrom(src => this.MapClassification(src.Severity)))
                .ForMember(m => m.StartTime, opt => opt.MapFrom(src => this.MapStartTime(src.StartTime)))
                .ForMember(m => m.EndTime, opt => opt.MapFrom(src => this.MapEndTime(src.EndTime == null ? Clock.Now.AddMinutes(10) : src.EndTime.Value)))
                .ForMember(m => m.UpdateTime, opt => opt.MapFrom(src => this.MapUpdateTime(src.UpdateTime)))
                .ForMember(m => m.Status, opt => opt.MapFrom(src => this.MapStatus(src.StartTime, src.EndTime)))
                .ForMember(m => m.Source, opt => opt.MapFrom(src => this.MapSource(src.NodeID)))
                .ForMember(m => m.Published, opt => opt.MapFrom(src => true))
                .ForMember(m => m.Location, opt => opt.MapFrom(src => this.MapLocation(src.X, src.Y)))
                .ForMember(m => m.Notes, opt => opt.MapFrom(src => new List<string>()))
                .ForMember(m => m.Parameters, opt => opt.MapFrom(src => new List<OmniaServer.DataLayer.V3.Events.Parameter>()));

            // EventDenm = Data => Dto
            this.CreateMap<SwarmEvent, EventDenm>()
                .ForMember(m => m.EventId, opt => opt.MapFrom(src => src.GUID))
                .ForMember(m => m.StartEventTime, opt => opt.MapFrom(src => this.MapDateTime(src.StartTime)))
                .ForMember(m => m.EndEventTime, opt => opt.MapFrom(src => src.EndTime.HasValue ? src.EndTime.Value.ToStringUtc() : string.Empty))
                .ForMember(m => m.EventPosition, opt => opt.MapFrom(src => this.MapEventPosition(src.X, src.Y)))
                .ForMember(m => m.EventType, opt => opt.MapFrom(src => src.Cause))
                .ForMember(m => m.EventSubType, opt => opt.MapFrom(src => src.SubCause))
                .ForMember(m => m.InformationQuality, opt => opt.MapFrom(src => src.InformationQuality));

            // Each model and DTO that is read from or written to the database gets a pair of maps,
            // one into DataRow and one out of it.
            this.CreateMap<BaseParameterDto, DataRow>().MapToDataRow();
            this.CreateMap<DataRow, BaseParameterDto>().MapFromDataRow(true);

            this.CreateMap<Models.ParameterClass, DataRow>().MapToDataRow();
            this.CreateMap<DataRow, Models.ParameterClass>().MapFromDataRow(true);

            this.CreateMap<Models.MeasureClass, DataRow>().MapToDataRow();
            this.CreateMap<DataRow, Models.MeasureClass>().MapFromDataRow(true);

            this.CreateMap<Models.DetectorParameter, DataRow>().MapToDataRow();
            this.CreateMap<DataRow, Models.DetectorParameter>().MapFromDataRow(true);


            // DetectionUnitDto rows are mapped here. Its map to DetectionUnit further down always
            // starts with an empty Detectors list, so detectors must be added separately.
            this.CreateMap<DetectionUnitDto, DataRow>().MapToDataRow();
            this.CreateMap<DataRow, DetectionUnitDto>().MapFromDataRow(true);

            // DetectorDto rows are mapped here. Its map to Detector further down renames Id to
            // DetectorID and ProgressId to ProgressID.
            this.CreateMap<DetectorDto, DataRow>().MapToDataRow();
            this.CreateMap<DataRow, DetectorDto>().MapFromDataRow(true);

            this.CreateMap<Models.SubSystem, DataRow>().MapToDataRow();
            this.CreateMap<DataRow, Models.SubSystem>().MapFromDataRow(true);

            // DetectionUnit = Data => Model
            this.CreateMap<DetectionUnitDto, DetectionUnit>()
                .ForMember(m => m.DetectionUnitID, opt => opt.MapFrom(src => src.Id))
                .ForMember(m => m.ExternalID, opt => opt.MapFrom(src => src.ExternalId))
                .ForMember(m => m.GUID, opt => opt.MapFrom(src => src.GUID))
                .ForMember(m => m.Description, opt => opt.MapFrom(src => src.Description))
                .ForMember(m => m.Detectors, opt => opt.MapFrom(src => new List<Detector>()));

            // Detector = Data => Model
            this.CreateMap<DetectorDto, Detector>()
                .ForMember(m => m.DetectorID, opt => opt.MapFrom(src => src.Id))
                .ForMember(m => m.ExternalID, opt => opt.MapFrom(src => src.ExternalId))
                .ForMember(m => m.GUID, opt => opt.MapFrom(src => src.GUID))
                .ForMember(m => m.Description, opt => opt.MapFrom(src => src.Description))
                .ForMember(m => m.ProgressID, opt => opt.MapFrom(src => src.ProgressId));
        }

        /// <summary>
        /// Wraps the SwarmEvent start time unchanged in the server's StartTime object.
        /// </summary>
        private OmniaServer.DataLayer.V3.Events.StartTime MapStartTime(DateTime date)
        {
            return new OmniaServer.DataLayer.V3.Events.StartTime
            {
                Value = date
            };
        }

        /// <summary>
        /// Receives either the real end time or the Clock.Now plus ten minutes default chosen in
        /// the Event map.
        /// </summary>
        private OmniaServer.DataLayer.V3.Events.EndTime MapEndTime(DateTime date)
        {
            return new OmniaServer.DataLayer.V3.Events.EndTime
            {
                Value = date
            };
        }

        /// <summary>
        /// Wraps the update time unchanged in the server's UpdateTime object.
        /// </summary>
        private OmniaServer.DataLayer.V3.Events.UpdateTime MapUpdateTime(DateTime date)
        {
            return new OmniaServer.DataLayer.V3.Events.UpdateTime
            {
                Value = date
            };
        }

        /// <summary>
        /// Both values are numeric ids passed through as given. Type 4 and subType 12 give
        /// Category.Type.Id 4 and Subtype.Id 12.
        /// </summary>
        private OmniaServer.DataLayer.V3.Events.Category MapCategory(int type, int subType)
        {
            return new OmniaServer.DataLayer.V3.Events.Category()
            {
                Type = new OmniaServer.DataLayer.V3.Events.Type()
                {
                    Id = type
                },
                Subtype = new OmniaServer.DataLayer.V3.Events.Subtype()
                {
                    Id = subType
                }
            };
        }

        /// <summary>
        /// Severity becomes the classification id as text, so severity 3 gives Id "3".
        /// </summary>
        private OmniaServer.DataLayer.V3.Events.Classification MapClassification(int severity)
        {
            return new OmniaServer.DataLayer.V3.Events.Classification()
            {
                Id = severity.ToString()
            };
        }

        /// <summary>
        /// Picks the status from the times alone.
        /// </summary>
        private OmniaServer.DataLayer.V4.Events.Status MapStatus(DateTime startDate, DateTime? endTime)
        {
            // The default status when there is no end time or the end time is still after the
            // start.
            string status = "A";

            // Applies only when an end time exists and is not after the start. Start 10:00 with
            // end 09:30, or start and end both 10:00, gives "T". Start 10:00 with end 10:05 stays
            // "A".
            if (endTime.HasValue && startDate >= endTime.Value) status = "T";

            return new OmniaServer.DataLayer.V4.Events.Status()
            {
                Id = status
            };
        }

        /// <summary>
        /// NodeID becomes the processor, and the delegate is always the fixed adapter name.
        /// </summary>
        private OmniaServer.DataLayer.V3.Events.Source MapSource(string source)
        {
            return new OmniaServer.DataLayer.V3.Events.Source()
            {
                Processor = source,
                Delegate = "SwarmAdapter"
            };
        }

        /// <summary>
        /// Location type is the fixed string "2", and the geometry carries a single point.
        /// </summary>
        private OmniaServer.DataLayer.V3.Events.Location MapLocation(double x, double y)
        {
            return new OmniaServer.DataLayer.V3.Events.Location()
            {
                type = "2",
                geometry = MapGeometry(x, y)
            };
        }

        private OmniaServer.DataLayer.V3.Events.Geometry MapGeometry(double x, double y)
        {
            // The point is stored as [x, y] in that order. Converting to float keeps about seven
            // significant digits, so 12.3456789 is held as about 12.34568.
            List<float> c = new List<float>() { (float)x, (float)y };

            return new OmniaServer.DataLayer.V3.Events.Geometry()
            {
                coordinates = c
            };

        }

        /// <summary>
        /// Produces the DENM start time string. EndEventTime is built inline instead, and gives an
        /// empty string when there is no end time.
        /// </summary>
        private string MapDateTime(DateTime datetime)
        {
            try
            {
                return datetime.ToStringUtc();
            }
            catch
            {
                // If formatting throws, the current clock time is sent in its place, so the DENM
                // always carries a start time string.
                return Clock.Now.ToStringUtc();
            }
        }

        /// <summary>
        /// Uses the same x, y as the server Location: x is taken as longitude and y as latitude,
        /// kept as double.
        /// </summary>
        private Dto.EventDtos.Denm.EventPosition MapEventPosition(double x, double y)
        {
            return new Dto.EventDtos.Denm.EventPosition()
            {
                EventLongitude = x,
                EventLatitude = y
            };
        }
    }
}
