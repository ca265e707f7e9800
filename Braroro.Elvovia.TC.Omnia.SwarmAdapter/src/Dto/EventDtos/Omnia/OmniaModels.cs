/*
 * Omnia payload shapes: a measurement holds measures, each with a UTC time and sensors, and each
 * sensor holds group, key and value data. A status carries a GUID, an update time and
 * parameter/value pairs. Times and values are all strings, so callers format them before filling
 * these.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Omnia
{
    public class Measurement
    {
        public List<Measure> Measures { get; set; }
    }

    public class Measure
    {
        public string MeasureTimeUTC { get; set; }
        public List<Sensor> Sensors { get; set; }
    }

    public class Sensor
    {
        public List<Datum> Data { get; set; }
    }

    public class Datum
    {
        public string Group { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class OmniaStatus
    {
        public string GUID { get; set; }
        public string LastUpdateTimeUTC { get; set; }
        public List<StatusParameter> StatusParameters { get; set; }
    }

    public class StatusParameter
    {
        public string Parameter { get; set; }
        public string Value { get; set; }
    }
}
