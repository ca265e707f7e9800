/*
 * Writes and reads detection units and their detectors in the Omnia database through DAOBase's
 * Select and Execute. Inserts never take a subsystem id directly: they copy SubSystemID from the
 * SubSystems row whose GUID equals the DTO's AssetSystemUid. Lookups filter by external id within
 * a subsystem id, or list all rows under a subsystem or under a detection unit; single lookups
 * return the first match or default.
 */
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.DetectionUnit;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.Detector;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia
{
    /// <summary>
    /// Assets belong to the subsystem whose GUID is their AssetSystemUid.
    /// </summary>
    public class DAOAsset : DAOBase, IDAOAsset
    {
        public DAOAsset(IMapperResolver mapper) : base(mapper)
        {
        }

        /// <summary>
        /// An INSERT ... SELECT writes one row per subsystem whose GUID matches, so an
        /// AssetSystemUid that names no subsystem inserts nothing and the method returns false.
        /// Latitude and longitude are written exactly as the DTO carries them.
        /// </summary>
        public bool InsertDetectionUnit(DetectionUnitDto dto)
        {
            return Execute("INSERT INTO DetectionUnits (SubSystemID, ParameterId, Description, ExternalId, ExternalCode, DeviceType, WGS84Latitude, WGS84Longitude) "
                + "SELECT SubSystemID, @ParameterId, @Description, @ExternalId, @ExternalCode, @DeviceType, @WGS84Latitude, @WGS84Longitude FROM SubSystems WHERE GUID = @AssetSystemUid",
                new Dictionary<string, object>
                {
                    ["@ParameterId"] = dto.ParameterId, ["@Description"] = dto.Description, ["@ExternalId"] = dto.ExternalId, ["@ExternalCode"] = dto.ExternalCode,
                    ["@DeviceType"] = dto.DeviceType, ["@WGS84Latitude"] = dto.WGS84Latitude, ["@WGS84Longitude"] = dto.WGS84Longitude, ["@AssetSystemUid"] = dto.AssetSystemUid,
                });
        }

        /// <summary>
        /// Same subsystem rule as above; DetectionUnitId, ProgressId and AreaId are written as
        /// given, with no lookup here of the unit they name.
        /// </summary>
        public bool InsertDetector(DetectorDto dto)
        {
            return Execute("INSERT INTO Detectors (SubSystemID, DetectionUnitId, ProgressId, AreaId, Description, ExternalId, ExternalCode, DeviceType) "
                + "SELECT SubSystemID, @DetectionUnitId, @ProgressId, @AreaId, @Description, @ExternalId, @ExternalCode, @DeviceType FROM SubSystems WHERE GUID = @AssetSystemUid",
                new Dictionary<string, object>
                {
                    ["@DetectionUnitId"] = dto.DetectionUnitId, ["@ProgressId"] = dto.ProgressId, ["@AreaId"] = dto.AreaId, ["@Description"] = dto.Description,
                    ["@ExternalId"] = dto.ExternalId, ["@ExternalCode"] = dto.ExternalCode, ["@DeviceType"] = dto.DeviceType, ["@AssetSystemUid"] = dto.AssetSystemUid,
                });
        }

        /// <summary>
        /// The first matching row, or default when no unit has this external id in the subsystem.
        /// </summary>
        public DetectionUnitDto SelectDetectionUnit(string externalID, int subSystemID)
        {
            return Select<DetectionUnitDto>("SELECT * FROM DetectionUnits WHERE ExternalId = @ExternalId AND SubSystemID = @SubSystemID",
                new Dictionary<string, object> { ["@ExternalId"] = externalID, ["@SubSystemID"] = subSystemID }).FirstOrDefault();
        }

        /// <summary>
        /// Empty list when the subsystem has no units.
        /// </summary>
        public List<DetectionUnitDto> SelectDetectionUnits(int subSystemID)
        {
            return Select<DetectionUnitDto>("SELECT * FROM DetectionUnits WHERE SubSystemID = @SubSystemID", new Dictionary<string, object> { ["@SubSystemID"] = subSystemID });
        }

        public DetectorDto SelectDetector(string externalID, int subSystemID)
        {
            return Select<DetectorDto>("SELECT * FROM Detectors WHERE ExternalId = @ExternalId AND SubSystemID = @SubSystemID",
                new Dictionary<string, object> { ["@ExternalId"] = externalID, ["@SubSystemID"] = subSystemID }).FirstOrDefault();
        }

        /// <summary>
        /// Filters by unit id alone; the subsystem is not checked here.
        /// </summary>
        public List<DetectorDto> SelectDetectors(int detectionUnitID)
        {
            return Select<DetectorDto>("SELECT * FROM Detectors WHERE DetectionUnitId = @DetectionUnitId", new Dictionary<string, object> { ["@DetectionUnitId"] = detectionUnitID });
        }
    }
}
