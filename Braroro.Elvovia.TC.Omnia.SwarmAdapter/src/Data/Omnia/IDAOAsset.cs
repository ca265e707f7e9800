/*
 * Data-access contract for detection units and their detectors, exchanging DetectionUnitDto and
 * DetectorDto. Inserts report their outcome as a bool rather than returning the stored row.
 */
using Microsoft.EntityFrameworkCore;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.DetectionUnit;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.Detector;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia
{
    public interface IDAOAsset
    {
        public bool InsertDetectionUnit(DetectionUnitDto dto);
        public bool InsertDetector(DetectorDto dto);
        /// <summary>
        /// Single lookups key on an external ID within a subsystem; list lookups scope units by
        /// subsystem and detectors by their parent detection unit ID.
        /// </summary>
        public DetectionUnitDto SelectDetectionUnit(string externalID, int subSystemID);
        public List<DetectionUnitDto> SelectDetectionUnits(int subSystemID);
        public DetectorDto SelectDetector(string externalID, int subSystemID);
        public List<DetectorDto> SelectDetectors(int detectionUnitID);
    }
}
