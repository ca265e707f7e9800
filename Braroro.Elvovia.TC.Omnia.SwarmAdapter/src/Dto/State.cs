/*
 * Occupancy state with implicit values; Occupied is 0 and therefore the default.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto
{
    public enum State
    {
        Occupied,
        Vacant
    }
}
