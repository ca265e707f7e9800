/*
 * Plain data carriers with only auto-properties and defaults and no behaviour: a
 * status-and-message reply, an event validation reply, an insert result, and descriptions of
 * subsystems, parameters, measure classes, detection units and the detectors they hold. Any checks
 * on these values happen in the code that fills or reads them.
 */
using OmniaServer.DataLayer.V4.Events;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Exceptions;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models
{
    public class DenmResponse
    {
        public Statustype Statustype { get; set; }
        public string Message { get; set; }
    }

    public class DetectionUnit
    {
        public int DetectionUnitID { get; set; }

        public string ExternalID { get; set; }
        public string Description { get; set; }

        public string GUID { get; set; }
        /// <summary>
        /// Starts as an empty list, so a newly built unit can be iterated or added to without a
        /// null check. The setter can still replace it with null.
        /// </summary>
        public List<Detector> Detectors { get; set; } = new List<Detector>();
    }
    public class Detector
    {
        public int DetectorID { get; set; }

        public string ExternalID { get; set; }
        public string GUID { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Nullable, unlike ProgressID on MeasureClass, so a detector can have no progress value at
        /// all.
        /// </summary>
        public int? ProgressID { get; set; }
    }

    public class DetectorParameter
    {
        public int DetectorID { get; set; }

        public int ParameterID { get; set; }

    }

    public class EventResponse
    {


        public bool IsValidEvent { get; set; }

        public EvtRequestReport Report { get; set; }
        public ResponseException ResponseException { get; set; }
    }

    public class MeasureClass
    {
        public int ParameterID { get; set; }
        public int ClassID { get; set; }
        /// <summary>
        /// Both bounds default to -1 rather than 0 when a serializer or caller leaves them unset.
        /// </summary>
        public int MinValue { get; set; } = -1;
        public int MaxValue { get; set; } = -1;
        public string Description { get; set; }

        public int ProgressID { get; set; }

        public string GUID { get; set; }


    }


    public class OmniaResponseOnInsert
    {

        public string EventCode { get; set; }
        public string EventTitle { get; set; }
        public bool IsSent { get; set; }

    }
    public class ParameterClass
    {

        public int ParameterID { get; set; }
        public string Name { get; set; }
        public string measuramentUnit { get; set; }
        /// <summary>
        /// Both resolutions are nullable, so a missing value is kept apart from zero.
        /// </summary>
        public int? DefaultResolution { get; set; }
        public int? CurrentResolution { get; set; }

        public int SubSystemID { get; set; }

    }

    public class SubSystem
    {

        public int SubSystemID { get; set; }
        public string Name { get; set; }
        public string ExternalID { get; set; }
        public string GUID { get; set; }
        public string Address { get; set; }

        public bool Visible { get; set; }
        public bool Deleted { get; set; }




    }
}
