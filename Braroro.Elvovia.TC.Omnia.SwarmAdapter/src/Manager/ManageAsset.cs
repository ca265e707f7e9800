/*
 * Keeps an in-memory cache of detection units and their detectors for a subsystem, backed by an
 * asset data-access object, and creates missing units or detectors in the store on demand. Every
 * public method runs under one static lock shared by all instances. GetOrAddDetector calls
 * GetOrAddDetectionUnit while already holding that lock, which works because C# monitor locks are
 * reentrant. Lookups try the cache first, then the store, then an insert followed by a reread to
 * obtain the id the store assigned. Errors are logged and turn into null or an empty list instead
 * of exceptions.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.DetectionUnit;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Archive.Detector;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public class ManageAsset : IManageAsset
    {
        /// <summary>
        /// Static, so it serialises access across every ManageAsset instance, even though each
        /// instance has its own detectionUnits list.
        /// </summary>
        private static readonly object assetLock = new object();
        private readonly ISwarmConfig swarmConfig;
        private readonly IItemsMapperConfig itemsMapperConfig;
        private readonly IDAOAsset daoAsset;
        private readonly IMapperResolver mapper;
        /// <summary>
        /// GetDetectionUnits fills this list, and the GetOrAdd methods append to it. Once it holds
        /// any unit, GetDetectionUnits returns it as is without loading from the store.
        /// </summary>
        private List<DetectionUnit> detectionUnits = new List<DetectionUnit>();

        public ManageAsset(ISwarmConfig swarmConfig, IItemsMapperConfig itemsMapperConfig, IDAOAsset assetProvider, IMapperResolver mapper)
        {
            this.swarmConfig = swarmConfig ?? throw new ArgumentNullException(nameof(swarmConfig));
            this.itemsMapperConfig = itemsMapperConfig ?? throw new ArgumentNullException(nameof(itemsMapperConfig));
            this.daoAsset = assetProvider ?? throw new ArgumentNullException(nameof(assetProvider));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        /// <summary>
        /// Returns a new list, so callers cannot add to or remove from the cache. The DetectionUnit
        /// objects themselves are shared with the cache.
        /// </summary>
        public List<DetectionUnit> GetDetectionUnits(int subSystemID)
        {
            // The emptiness check is made inside the lock, so a caller that waited for another
            // one's load finds the cache filled and does not load it again.
            lock (assetLock)
            {
                if (detectionUnits == null || detectionUnits.Count == 0)
                {
                    try
                    {
                        // subSystemID only affects the load done while the cache is empty. Later
                        // calls with another id get the already cached units.
                        var cUnits = daoAsset.SelectDetectionUnits(subSystemID);
                        if (cUnits == null || cUnits.Count == 0)
                        {
                            detectionUnits = new List<DetectionUnit>();
                        }

                        foreach (DetectionUnitDto du in cUnits)
                        {
                            var unit = mapper.Map<DetectionUnit>(du);

                            if (unit != null)
                            {
                                // Each unit costs one extra query for its detectors. Detectors
                                // that map to null are skipped, and so are units that map to null.
                                var cDetectors = daoAsset.SelectDetectors(du.Id);
                                foreach (DetectorDto dto in cDetectors)
                                {
                                    var det = mapper.Map<Detector>(dto);

                                    if (det != null)
                                    {
                                        unit.Detectors.Add(det);
                                    }
                                }

                                detectionUnits.Add(unit);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Error on GetDetectionUnits. SubSystemID: {subSystemID}", ex);
                        // A load that failed partway is dropped, so the next call loads again.
                        detectionUnits = new List<DetectionUnit>();
                    }
                }

                // Shallow copy of the cache; see the method comment.
                return detectionUnits.ToList();
            }
        }

        /// <summary>
        /// Looks up the unit by ExternalID in the cache, then in the store by ExternalID and
        /// subsystem. If it is still missing, inserts it and reads it back. The cached entry takes
        /// its Description from the argument, not from the store.
        /// </summary>
        public DetectionUnit? GetOrAddDetectionUnit(string description, string externalID, int subSystemID)
        {
            DetectionUnit? unit = null;

            lock (assetLock)
            {
                try
                {
                    unit = detectionUnits.FirstOrDefault(x => x.ExternalID == externalID);

                    if (unit == null)
                    {
                        var duDto = daoAsset.SelectDetectionUnit(externalID, subSystemID);
                        if (duDto == null)
                        {
                            // InsertDetectionUnit returns false only when SubSystemUid is blank.
                            // Errors from the insert itself throw into the catch below.
                            if (InsertDetectionUnit(description, externalID))
                            {
                                // Reread so the cached unit gets the Id and GUID that the store
                                // assigned.
                                duDto = daoAsset.SelectDetectionUnit(externalID, subSystemID);
                                if (duDto != null)
                                {
                                    unit = new DetectionUnit()
                                    {
                                        DetectionUnitID = duDto.Id,
                                        Description = description,
                                        ExternalID = externalID,
                                        GUID = duDto.GUID
                                    };

                                    if (!detectionUnits.Contains(unit))
                                    {
                                        detectionUnits.Add(unit);
                                    }
                                }
                                else
                                {
                                    Logger.Warn($"DetectionUnit not found. ExternalID = {externalID} - SubSystemID = {subSystemID}");
                                }
                            }
                            else
                            {
                                Logger.Warn($"Error on insert DetectionUnit. No actions performed.");
                            }
                        }
                        else
                        {
                            // The unit already exists in the store but not in the cache. Only Id
                            // and GUID come from the store row; the detectors are loaded later by
                            // GetOrAddDetector.
                            unit = new DetectionUnit()
                            {
                                DetectionUnitID = duDto.Id,
                                Description = description,
                                ExternalID = externalID,
                                GUID = duDto.GUID
                            };

                            if (!detectionUnits.Contains(unit))
                            {
                                detectionUnits.Add(unit);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, and the method returns whatever unit was
                    // found before the failure, which is usually null.
                    Logger.Warn("Error on Get Or Add Detector. " + $"DetectionUnitExternalID: {externalID} - DetectionUnitDescription: {description} - SubSystemID: {subSystemID}", ex);
                }
            }

            return unit;
        }

        /// <summary>
        /// Builds the store row from config values plus the caller's description and external id,
        /// which is used as both ExternalId and ExternalCode.
        /// </summary>
        private bool InsertDetectionUnit(string description, string externalID)
        {
            if (string.IsNullOrWhiteSpace(swarmConfig.SubSystemUid))
            {
                return false;
            }

            Logger.Debug("Insert new DetectionUnit. " + $"ExternalID: {externalID} - Description: {description}");

            var newUnit = new Libs.DataLayer.Omnia.Archive.DetectionUnit.DetectionUnitDto()
            {
                ParameterId = swarmConfig.ClassParameterID,
                Id = 0,
                AssetSystemUid = swarmConfig.SubSystemUid,
                Description = description,
                ExternalId = externalID,
                ExternalCode = externalID,
                DeviceType = swarmConfig.DetectionUnitType,
            };

            // Coordinates come from the configured item whose NodeID equals the external id. Y
            // becomes latitude and X longitude, so an item with X 9.19 and Y 45.46 gives latitude
            // 45.46 and longitude 9.19. When no item matches, the coordinates keep their defaults.
            var coordinates = itemsMapperConfig.Items.FirstOrDefault(x => x.NodeID == externalID);
            if (coordinates != null)
            {
                newUnit.WGS84Latitude = coordinates.Coordinates?.Y ?? 0;
                newUnit.WGS84Longitude = coordinates.Coordinates?.X ?? 0;
            }

            // Returns true once this call returns, without checking the outcome. A failing insert
            // throws to the caller's catch.
            daoAsset.InsertDetectionUnit(newUnit);

            return true;
        }

        /// <summary>
        /// Resolves or creates the parent unit first, then looks for the detector among that unit's
        /// detectors, then in the store, and finally inserts it and reads it back. Each detector
        /// found or created is added to the unit's cached Detectors.
        /// </summary>
        public Detector? GetOrAddDetector(string detectionUnitExternalID, string detectionUnitDescription, string detectorExternalID, string detectorDescription, int subSystemID)
        {
            Detector? detector = null;

            lock (assetLock)
            {
                try
                {
                    // Takes assetLock a second time on the same thread, which the reentrant
                    // monitor allows.
                    var unit = GetOrAddDetectionUnit(detectionUnitDescription, detectionUnitExternalID, subSystemID);
                    if (unit != null)
                    {
                        // A unit's detectors are loaded from the store only while its cached list
                        // is empty, so a unit with no detectors in the store is queried again on
                        // every call.
                        if (!unit.Detectors.Any())
                        {
                            var cDetectors = daoAsset.SelectDetectors(unit.DetectionUnitID);
                            if (cDetectors != null && cDetectors.Count > 0)
                            {
                                foreach (DetectorDto dto in cDetectors)
                                {
                                    var det = mapper.Map<Detector>(dto);

                                    if (det != null)
                                    {
                                        unit.Detectors.Add(det);
                                    }
                                }
                            }
                        }
                        detector = unit.Detectors.FirstOrDefault(x => x.ExternalID == detectorExternalID);
                        if (detector == null)
                        {
                            // The store lookup is by detector external id and subsystem, not by
                            // the parent unit.
                            var dtDto = daoAsset.SelectDetector(detectorExternalID, subSystemID);
                            if (dtDto == null)
                            {
                                // The highest ProgressID among the unit's known detectors, or 0
                                // when it has none; for example, ProgressIDs 1, 2 and 4 give 4. A
                                // detector with a null ProgressID makes .Value throw, and the
                                // catch below logs it and returns null.
                                int progressID = unit.Detectors.Any() ? unit.Detectors.Max(x => x.ProgressID.Value) : 0;
                                if (InsertDetector(unit.DetectionUnitID, detectorExternalID, detectorDescription, progressID))
                                {
                                    // Reread to get the stored row with its assigned Id before
                                    // mapping it into the cache.
                                    dtDto = daoAsset.SelectDetector(detectorExternalID, subSystemID);
                                    if (dtDto != null)
                                    {
                                        detector = mapper.Map<Detector>(dtDto);
                                        if (!unit.Detectors.Contains(detector))
                                        {
                                            unit.Detectors.Add(detector);
                                        }
                                    }
                                    else
                                    {
                                        Logger.Warn($"Detector not found. ExternalID = {detectorExternalID} - SubSystem = {subSystemID}");
                                    }
                                }
                                else
                                {
                                    Logger.Warn($"Error on insert Detector");
                                }
                            }
                            else
                            {
                                detector = mapper.Map<Detector>(dtDto);
                                if (!unit.Detectors.Contains(detector))
                                {
                                    unit.Detectors.Add(detector);
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Warn("DetectionUnit not found");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged with every identifier. detector keeps whatever was
                    // assigned before the failure, usually null.
                    Logger.Warn("Error on Get Or Add Detector. DetectionUnitExternalID: " + detectionUnitExternalID + " - DetectionUnitDescription: " + detectionUnitDescription + " - DetectorExternalID: " + detectorExternalID + " - DetectorDescription: " + detectorDescription + $" - SubSytemID: {subSystemID}", ex);
                }
            }

            return detector;
        }

        /// <summary>
        /// Mirrors InsertDetectionUnit: returns false only when SubSystemUid is blank. The detector
        /// takes DeviceType and AreaId from config and belongs to the given unit id.
        /// </summary>
        private bool InsertDetector(int detectionUnitID, string detectorExternalID, string detectorDescription, int progressID)
        {
            if (string.IsNullOrWhiteSpace(swarmConfig.SubSystemUid))
            {
                return false;
            }

            Logger.Debug("Insert new Detector. " + $"DetectionUnitID: {detectionUnitID} - ExternalID: {detectorExternalID} - Description: {detectorDescription} - ProgressID: {progressID}");

            var newDetector = new DetectorDto()
            {
                ProgressId = progressID,
                DetectionUnitId = detectionUnitID,
                Id = 0,
                AssetSystemUid = swarmConfig.SubSystemUid,
                Description = detectorDescription,
                ExternalId = detectorExternalID,
                ExternalCode = detectorExternalID,
                DeviceType = swarmConfig.DetectorType,
                AreaId = swarmConfig.AreaID
            };

            // As with units, reaching the return means only that this call did not throw.
            daoAsset.InsertDetector(newDetector);

            return true;
        }
    }
}
