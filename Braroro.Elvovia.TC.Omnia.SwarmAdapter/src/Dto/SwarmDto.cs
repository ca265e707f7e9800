using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto
{
    /// <summary>
    /// One camera message: the node that sent it and either a crossing-line event (a counted
    /// object) or a region-of-interest event (a region that became occupied or vacant).
    /// </summary>
    public class SwarmDto
    {
        public Node Node { get; set; }
        public CrossingLineEvent CrossingLineEvent { get; set; }
        public RegionOfInterestEvent RegionOfInterestEvent { get; set; }
    }

    public class Node
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class CrossingLineEvent
    {
        public string LineId { get; set; }
        public string LineName { get; set; }
        public Class Class { get; set; }
        public Direction Direction { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class RegionOfInterestEvent
    {
        public string RoiId { get; set; }
        public string RoiName { get; set; }
        public State State { get; set; }
        public List<RoiObject> Objects { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class RoiObject
    {
        public string Class { get; set; }
    }
}
