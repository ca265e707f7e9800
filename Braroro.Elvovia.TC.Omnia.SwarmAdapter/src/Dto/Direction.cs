/*
 * Two directions with implicit values; In is 0 and so the default.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto
{
    public enum Direction
    {
        In,
        Out
    }
}
