using System;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos
{
    /// <summary>
    /// A region-of-interest change; GUID is the region id.
    /// </summary>
    public class EventDto
    {
        public string GUID { get; set; }
        public string Description { get; set; }
        public string NodeID { get; set; }
        public string NodeName { get; set; }
        public string Class { get; set; }
        public State State { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
