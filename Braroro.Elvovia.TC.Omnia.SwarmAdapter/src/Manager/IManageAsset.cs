/*
 * Asset manager contract returning models instead of DTOs. The detector get-or-add takes the
 * parent unit's external ID and description alongside the detector's own, plus the subsystem ID.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public interface IManageAsset
    {
        public List<DetectionUnit> GetDetectionUnits(int subSystemID);
        public DetectionUnit GetOrAddDetectionUnit(string description, string externalID, int subSystemID);
        public Detector GetOrAddDetector(string detectionUnitExternalID, string detectionUnitDescription, string detectorExternalID, string detectorDescription, int subSystemID);
    }
}
