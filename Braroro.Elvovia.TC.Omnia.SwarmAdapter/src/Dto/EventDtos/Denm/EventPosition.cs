/*
 * Latitude and longitude of the point a DENM warning refers to.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Denm
{
    public class EventPosition
    {
        public double EventLatitude { get; set; }
        public double EventLongitude { get; set; }
    }
}
