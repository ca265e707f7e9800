using System;
using System.ComponentModel.DataAnnotations;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model
{
    /// <summary>
    /// The open event of one region (GUID is the region id), kept until both Omnia and DENM have
    /// its last change. X is the longitude and Y the latitude.
    /// </summary>
    public class SwarmEvent
    {
        [Key]
        public string GUID { get; set; }
        public string Description { get; set; }
        public string NodeID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime UpdateTime { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public int Type { get; set; }
        public int SubType { get; set; }
        public int Severity { get; set; }
        public int? Cause { get; set; }
        public int? SubCause { get; set; }
        public int? InformationQuality { get; set; }
        public string EventCode { get; set; }
        /// <summary>Whether Omnia and DENM have the last change.</summary>
        public bool IsSent { get; set; }
        public bool IsSentDenm { get; set; }
    }
}
