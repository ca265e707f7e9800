/*
 * Values start at 1, so 0, the default, is no named status.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models
{
    public enum Statustype
    {
        Accepted = 1,
        EncodeError = 2,
        BadRequest = 3,
        Timeout = 4
    }
}
