/*
 * Declares an asynchronous contract for posting measurements and status values to detectors and
 * detection units, each keyed by a string guid and each completing with a bool result.
 */
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Omnia;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Rest
{
    public interface IAssetRestClient
    {
        Task<bool> PostDetectionUnitMeasuresAsync(string guid, Measurement measurement);
        Task<bool> PostDetectorMeasuresAsync(string guid, Measurement measurement);
        /// <summary>
        /// Both status methods take identical arguments, so the target kind is chosen by which
        /// method is called.
        /// </summary>
        Task<bool> PostDetectorStatusAsync(string guid, OmniaStatus omniaStatus);
        Task<bool> PostDetectionUnitStatusAsync(string guid, OmniaStatus omniaStatus);
    }
}
