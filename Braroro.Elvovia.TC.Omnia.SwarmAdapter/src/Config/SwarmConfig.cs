/*
 * Adapter-wide settings: asset ids and types, Omnia REST access, the local SQLite store, subsystem
 * identity and message timings.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public class SwarmConfig : ISwarmConfig
    {
        public int AreaID { get; set; }
        public int ClassParameterID { get; set; }
        public string DetectionUnitType { get; set; }
        public string DetectorType { get; set; }
        public string OmniaRestEndpoint { get; set; }
        public string OmniaRestToken { get; set; }
        /// <summary>
        /// SwarmEventManager opens a SwarmContext on this string on every call.
        /// </summary>
        public string SqliteConnectionString { get; set; }
        public string SubSystemUid { get; set; }
        public string SubSystemName { get; set; }
        public int MessageValidityDuration { get; set; }
        public int MessageOffsetEndTime { get; set; }
    }
}
