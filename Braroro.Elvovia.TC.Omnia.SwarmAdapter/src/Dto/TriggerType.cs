/*
 * Either Change or Time; Change, at 0, is the default value.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto
{
    public enum TriggerType
    {
        Change,
        Time
    }
}
