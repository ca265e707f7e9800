/*
 * Records an up or down status for a detector or detection unit given by a GUID string.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public interface IManageStatus
    {
        void InsertOrUpdateDetectorStatus(string detectorGuid, bool isUp);
        void InsertOrUpdateDetectionUnitStatus(string detectionUnitGuid, bool isUp);
    }
}
