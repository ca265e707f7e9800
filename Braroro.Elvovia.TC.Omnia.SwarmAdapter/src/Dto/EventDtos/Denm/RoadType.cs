/*
 * Four road kinds, urban or not, with or without structural separation of opposite lanes; implicit
 * values 0 to 3.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Denm
{
    public enum RoadType
    {
        URBAN_NOSTRUCTURALSEPARATIONTOOPPOSITELANES,
        URBAN_WITHSTRUCTURALSEPARATIONTOOPPOSITELANES,
        NONURBAN_NOSTRUCTURALSEPARATIONTOOPPOSITELANES,
        NONURBAN_WITHSTRUCTURALSEPARATIONTOOPPOSITELANES
    }
}
