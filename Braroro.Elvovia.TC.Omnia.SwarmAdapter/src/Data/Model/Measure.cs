using System;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model
{
    /// <summary>
    /// A measure kept in the recovery store until it is posted; Type is the class.
    /// </summary>
    public class Measure
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Direction { get; set; }
        public DateTime MeasureTime { get; set; }
        public string DetectioUnitDescription { get; set; }
        public string DetectioUnitExsternalId { get; set; }
        public string DetectorDescription { get; set; }
        public string DetectorExsternalId { get; set; }
    }
}
