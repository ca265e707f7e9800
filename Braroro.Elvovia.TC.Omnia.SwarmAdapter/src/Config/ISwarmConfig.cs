/*
 * Declares the swarm adapter's read-write settings in one contract, covering Omnia REST access, a
 * SQLite connection string, subsystem identity, asset type names, the IDs used for area and class
 * parameter, and two integer message timings.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public interface ISwarmConfig
    {
        int AreaID { get; set; }
        int ClassParameterID { get; set; }
        string DetectionUnitType { get; set; }
        string DetectorType { get; set; }
        string OmniaRestEndpoint { get; set; }
        string OmniaRestToken { get; set; }
        string SqliteConnectionString { get; set; }
        string SubSystemUid { get; set; }
        string SubSystemName { get; set; }
        int MessageValidityDuration { get; set; }
        int MessageOffsetEndTime { get; set; }
    }
}
