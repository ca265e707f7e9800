/*
 * Values start at 1, so default(HeadingConfidenceType), which is 0, names no member.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Denm
{
    public enum HeadingConfidenceType
    {
        equalOrWithinZeroPointOneDegree = 1,
        equalOrWithinOneDegree = 10,
        outOfRange = 126,
        unavailable = 127
    }
}
