namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Denm
{
    /// <summary>
    /// A hazard warning as the DENM service takes it; times are UTC strings, durations seconds.
    /// </summary>
    public class EventDenm
    {
        public string EventId { get; set; }
        public string StartEventTime { get; set; }
        public string EndEventTime { get; set; }
        public EventPosition EventPosition { get; set; }
        public int? EventType { get; set; }
        public int? EventSubType { get; set; }
        public int? InformationQuality { get; set; }
        public int ValidityDuration { get; set; }
    }
}
