/*
 * Road-user categories with implicit values, so Person is 0, the default, and Unknown is 8.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto
{
    public enum Class
    {
        Person,
        Cars,
        Vans,
        Single_Unit_Trucks,
        Articulated_Trucks,
        Busses,
        Bicycles,
        Motorbikes,
        Unknown
    }
}
