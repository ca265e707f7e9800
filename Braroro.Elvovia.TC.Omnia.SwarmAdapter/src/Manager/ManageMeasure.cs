/*
 * Keeps an in-memory store of measures keyed by class, and turns batches of measures into
 * per-detector count totals that are posted over REST. InsertMeasures groups incoming measures by
 * detector, resolves each detector through manageAsset, and adds the counts into two aggregate
 * dictionaries. It then posts a total-count measurement and a per-class measurement concurrently
 * and resets the aggregates before the next detector. After the batch it updates a status for
 * every detector and detection unit of the subsystem that has detectors. Posted measurements are
 * stamped with measureTime, which only SelectMeasuresToSend sets. Add and RemoveMeasures maintain
 * the store that SelectMeasuresToSend reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Omnia;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Rest;
using System.Threading.Tasks;
using System.Globalization;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public class ManageMeasure : IManageMeasure
    {
        #region fields
        private readonly ISwarmConfig swarmConfig;
        private readonly IManageAsset manageAsset;
        private readonly IManageClass manageClass;
        private readonly IManageSubSystem manageSubSystem;
        private readonly IAssetRestClient measureRestClient;
        private readonly IManageStatus manageStatus;
        /// <summary>
        /// Each class list holds no two measures that are equal by MeasureDto's Equals, because Add
        /// checks Contains first. Access is guarded by measuresLock.
        /// </summary>
        private readonly Dictionary<string, List<MeasureDto>> measures = new Dictionary<string, List<MeasureDto>>();         // MEASURE_CLASS - LIST(MEASUREDTO)

        /// <summary>
        /// InsertMeasures replaces this dictionary through CleanDictionaries after every detector,
        /// so totals never carry over from one detector to the next.
        /// </summary>
        private Dictionary<int, int> countAggregateMeasuresForTm = new Dictionary<int, int>();          // used to aggregate measures. DETECTOR_ID-TOTAL
        /// <summary>
        /// Only measures whose class ManageClass accepts are counted here, so a detector's
        /// per-class counts can add up to less than its total in countAggregateMeasuresForTm.
        /// </summary>
        private Dictionary<int, Dictionary<string, int>> countAggregateMeasuresForCd = new Dictionary<int, Dictionary<string, int>>(); // used to aggregate measures. DETECTOR_ID-MEASURE_CLASS-TOTAL
        /// <summary>
        /// Start of the last window chosen by SelectMeasuresToSend, and also the timestamp of every
        /// posted measurement. Until that method runs it is DateTime.MinValue.
        /// </summary>
        private DateTime measureTime;
        #endregion

        #region ctor
        /// <summary>
        /// Initializes a new instance of the ManageMeasure internal service class.
        /// </summary>
        public ManageMeasure(ISwarmConfig swarmConfig, IManageAsset manageAsset, IManageClass manageClass, IManageSubSystem manageSubSystem, IAssetRestClient measureRestClient, IManageStatus manageStatus)
        {
            this.swarmConfig = swarmConfig ?? throw new ArgumentNullException(nameof(swarmConfig));
            this.manageAsset = manageAsset ?? throw new ArgumentNullException(nameof(manageAsset));
            this.manageClass = manageClass ?? throw new ArgumentNullException(nameof(manageClass));
            this.manageSubSystem = manageSubSystem ?? throw new ArgumentNullException(nameof(manageSubSystem));
            this.measureRestClient = measureRestClient ?? throw new ArgumentNullException(nameof(measureRestClient));
            this.manageStatus = manageStatus ?? throw new ArgumentNullException(nameof(manageStatus));
        }
        #endregion

        #region public methods
        /// <summary>
        /// Returns true only when the measure was actually stored. It returns false for a duplicate
        /// within its class. A null measure or null Class throws inside the try, is logged, and
        /// also gives false.
        /// </summary>
        public bool Add(MeasureDto measureDto)
        {
            bool addRes = false;
            lock (measuresLock)
            {
                try
                {
                    if (measures.ContainsKey(measureDto.Class))
                    {
                        if (!measures[measureDto.Class].Contains(measureDto))
                        {
                            measures[measureDto.Class].Add(measureDto);
                            addRes = true;
                        }
                    }
                    else
                    {
                        measures.Add(measureDto.Class, new List<MeasureDto> { measureDto });
                        addRes = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Erron on add new measure on internal dictionary", ex);
                }
            }
            return addRes;
        }

        /// <summary>
        /// Returns null when no subsystem is available. Otherwise it returns only the measures of
        /// detectors whose total and per-class posts both succeeded. An exception from the posts is
        /// not caught here and leaves this method.
        /// </summary>
        public IEnumerable<MeasureDto> InsertMeasures(List<MeasureDto> measureDtos)
        {
            var measureAddedForInsert = new List<MeasureDto>();
            var currentSubSystem = manageSubSystem.GetOrAddSubSystem();

            if (currentSubSystem == null)
            {
                Logger.Warn("SubSystem not found. No actions performed");
                return null;
            }

            var detectorWithMeasures = new List<Detector>();

            // Each group shares one DetectorExsternalId, so the first measure's detection unit
            // fields stand for the whole group when the detector is looked up or created.
            foreach (var g in measureDtos.GroupBy(x => x.DetectorExsternalId))
            {
                string detectorexsternalId = g.Key;
                var measuresDto = g.ToList();
                Logger.Debug($"Insert realtime measure on DetectorExternaID \"{detectorexsternalId}\". Measures: {measuresDto.Count}");

                var firstMeasure = measuresDto.FirstOrDefault();
                if (firstMeasure != null)
                {
                    var detector = manageAsset.GetOrAddDetector(firstMeasure.DetectioUnitExsternalId, firstMeasure.DetectioUnitDescription, firstMeasure.DetectorExsternalId, detectorexsternalId, currentSubSystem.SubSystemID);

                    if (detector == null)
                    {
                        Logger.Debug($"Detector not found. Recovery Measure not aggregate. DetectorExternalID: {detectorexsternalId}");
                    }
                    else
                    {
                        // Aggregation must come before InsertDetectorMeasures, which builds its
                        // posts from the dictionaries. For example, three measures with classes A,
                        // A and B give a total of 3 and per-class counts A:2, B:1.
                        AggregateMeasureByDetector(detector, measuresDto);
                        if (InsertDetectorMeasures(detector))
                        {
                            measureAddedForInsert.AddRange(measuresDto);
                            // The Contains check keeps each detector in the status list only once.
                            if (measuresDto.Count > 0 && !detectorWithMeasures.Contains(detector))
                            {
                                detectorWithMeasures.Add(detector);
                            }                            
                        }
                        // The reset happens whether or not the posts succeeded, so counts from a
                        // failed post are dropped rather than added to the next detector.
                        CleanDictionaries();
                    }
                }
            }

            // send detector status
            SendDetectorStatus(detectorWithMeasures, currentSubSystem.SubSystemID);

            return measureAddedForInsert;
        }

        /// <summary>
        /// Rewrites each affected class list as the set difference, using MeasureDto's Equals and
        /// GetHashCode. Except also collapses duplicates left in the list. Classes not in the store
        /// are ignored, and a class whose list becomes empty keeps its key.
        /// </summary>
        public void RemoveMeasures(List<MeasureDto> measureDtos)
        {
            lock (measuresLock)
            {
                try
                {
                    foreach (var g in measureDtos.GroupBy(x => x.Class))
                    {
                        string measureClass = g.Key;
                        var measuresDto = g.ToList();

                        if (measures.ContainsKey(measureClass))
                        {
                            List<MeasureDto> remList = measures[measureClass].Except(measuresDto).ToList();
                            measures[measureClass] = remList;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error on delete old measure on internal dictionary", ex);
                }
            }
        }

        /// <summary>
        /// Selects measures with MeasurementTime in the half-open window [now - intervall seconds,
        /// now). For intervall 60 and now 12:00:00, that is 11:59:00 inclusive to 12:00:00
        /// exclusive. Selected measures stay in the store; RemoveMeasures is what drops them.
        /// </summary>
        public List<MeasureDto> SelectMeasuresToSend(int intervall)
        {
            // Setting measureTime here also fixes the timestamp that later InsertMeasures calls
            // put on their posts.
            measureTime = Clock.Now.AddSeconds(-intervall);
            Logger.Debug($"Search realtime measure with MeasurementTime >= {measureTime} && x.MeasurementTime < {Clock.Now}");
            var result = new List<MeasureDto>();
            lock (measuresLock)
            {
                try
                {
                    foreach (var kpv in measures)
                    {
                        List<MeasureDto> measureDtos = kpv.Value;

                        // Clock.Now is read again on every comparison, so the upper bound can move
                        // forward while the loop runs.
                        foreach (var measure in measureDtos.ToList())
                        {
                            if (measure.MeasurementTime >= measureTime && measure.MeasurementTime < Clock.Now)
                            {
                                result.Add(measure);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Error on Select realtime Measures with MeasurementTime >= {measureTime} && x.MeasurementTime < {Clock.Now}", ex);
                }
            }
            return result;
        }
        #endregion

        #region private methods
        /// <summary>
        /// A detector's status is true when its GUID matches a detector that got measures in this
        /// batch. A unit's status is true when any of its detectors matched. Units with a null or
        /// empty detector list get no update.
        /// </summary>
        private void SendDetectorStatus(List<Detector> detectorsWithMeasures, int subSystemID)
        {
            var detectionUnits = manageAsset.GetDetectionUnits(subSystemID);
            if (detectionUnits != null && detectionUnits.Count > 0)
            {
                foreach (var du in detectionUnits)
                {
                    if(du.Detectors!=null && du.Detectors.Count > 0)
                    {
                        bool duSend = false;
                        foreach (var detector in du.Detectors)
                        {
                            var dSend = detectorsWithMeasures.FirstOrDefault(x => x.GUID.Equals(detector.GUID));
                            if(dSend != null)
                            {
                                duSend = true;
                            }
                            manageStatus.InsertOrUpdateDetectorStatus(detector.GUID, dSend != null);
                        }
                        manageStatus.InsertOrUpdateDetectionUnitStatus(du.GUID, duSend);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the measure count to the detector's total and raises its per-class counts by one
        /// for each measure. ManageClass, which looks up the subsystem and measure class again,
        /// runs once for every measure. An empty list still creates a total of 0 for the detector.
        /// </summary>
        public void AggregateMeasureByDetector(Detector detector, List<MeasureDto> measureDtos)
        {
            int totalMeasures = measureDtos.Count();

            lock (tmLock)
            {
                try
                {
                    if (countAggregateMeasuresForTm.ContainsKey(detector.DetectorID))
                    {
                        countAggregateMeasuresForTm[detector.DetectorID] += totalMeasures;
                    }
                    else
                    {
                        countAggregateMeasuresForTm.Add(detector.DetectorID, totalMeasures);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Erron on aggregation tm measures", ex);
                }
            }

            foreach (var measureDto in measureDtos)
            {
                lock (cdLock)
                {
                    try
                    {
                        if (ManageClass(measureDto.Class))
                        {
                            if (countAggregateMeasuresForCd.ContainsKey(detector.DetectorID))
                            {
                                // A key mapped to a null inner dictionary is treated like a
                                // missing one, and a fresh dictionary is started with this class
                                // at 1.
                                if (countAggregateMeasuresForCd[detector.DetectorID] == null)
                                {
                                    countAggregateMeasuresForCd[detector.DetectorID] = new Dictionary<string, int>();
                                    countAggregateMeasuresForCd[detector.DetectorID].Add(measureDto.Class, 1);
                                }
                                else
                                {
                                    if (countAggregateMeasuresForCd[detector.DetectorID].ContainsKey(measureDto.Class))
                                    {
                                        countAggregateMeasuresForCd[detector.DetectorID][measureDto.Class] += 1;
                                    }
                                    else
                                    {
                                        countAggregateMeasuresForCd[detector.DetectorID].Add(measureDto.Class, 1);
                                    }
                                }
                            }
                            else
                            {
                                var tmpDictionary = new Dictionary<string, int>();
                                tmpDictionary.Add(measureDto.Class, 1);
                                countAggregateMeasuresForCd.Add(detector.DetectorID, tmpDictionary);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Error on aggregation cd measures", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Both posts start before either is awaited and are then waited on synchronously. The
        /// result is true only if both returned true. If either task faults, Task.WaitAll throws an
        /// AggregateException to the caller. When the detector has no total, the aggregates are
        /// reset and false is returned.
        /// </summary>
        private bool InsertDetectorMeasures(Detector detector)
        {
            if (countAggregateMeasuresForTm.ContainsKey(detector.DetectorID))
            {
                Task<bool> resultTm = InsertTmDetectorMeasuresAsync(detector);
                Task<bool> resultCd = InsertCdDetectorMeasuresAsync(detector);

                Task.WaitAll(resultTm, resultCd);
                return resultTm.Result && resultCd.Result;
            }
            CleanDictionaries();
            return false;
        }

        private async Task<bool> InsertTmDetectorMeasuresAsync(Detector detector)
        {
            if (countAggregateMeasuresForTm.ContainsKey(detector.DetectorID))
            {
                // The total is sent with accuracy fixed at 100 and speed, gap, headway and
                // occupancy left empty.
                var omniaSensor = GetOmniaSensorForTM(countAggregateMeasuresForTm[detector.DetectorID], null, 100, null, null, null);
                var measurement = GetMeasurement(measureTime, new List<Sensor> { omniaSensor });
                return await SendDetectorMeasurementAsync(detector.GUID, measurement);
            }
            return false;
        }

        /// <summary>
        /// Returns false when no class was counted for the detector or no detector parameter can be
        /// obtained for the configured ClassParameterID. That false makes InsertDetectorMeasures
        /// fail, so the detector's measures are not returned as inserted.
        /// </summary>
        private async Task<bool> InsertCdDetectorMeasuresAsync(Detector detector)
        {
            if (countAggregateMeasuresForCd.ContainsKey(detector.DetectorID))
            {
                var cd = manageClass.GetOrAddDetectorParameter(detector.DetectorID, swarmConfig.ClassParameterID);
                if (cd != null)
                {
                    var pcd = countAggregateMeasuresForCd[detector.DetectorID];
                    List<Sensor> omniaSensors = GetOmniaSensorForCD(pcd);
                    var measurement = GetMeasurement(measureTime, omniaSensors);
                    return await SendDetectorMeasurementAsync(detector.GUID, measurement);
                }
            }
            return false;
        }

        /// <summary>
        /// Succeeds only when a subsystem exists and a measure class can be found or created for
        /// the configured ClassParameterID, this class name and that subsystem.
        /// </summary>
        private bool ManageClass(string className)
        {
            var currentSubSystem = manageSubSystem.GetOrAddSubSystem();

            if (currentSubSystem == null)
            {
                Logger.Warn("SubSystem not found. No actions performed");
                return false;
            }

            var mc = manageClass.GetOrAddMeasureClass(swarmConfig.ClassParameterID, className, currentSubSystem.SubSystemID);
            if(mc == null)
            {
                Logger.Warn("MeasureClass not correctly managed. No actions performed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The same total is written under both VOLUME and COUNT. A null argument becomes a Datum
        /// with a null Value rather than an omitted entry, and speed and occupancy are formatted
        /// with the invariant culture.
        /// </summary>
        private Sensor GetOmniaSensorForTM(int volume, int? speed, int? accurancy, int? gap, int? headway, int? occupancy)
        {
            var sensor = new Sensor
            {
                Data = new List<Datum>()
            };

            sensor.Data.Add(new Datum { Key = "VOLUME", Value = volume.ToString() });
            sensor.Data.Add(new Datum { Key = "COUNT", Value = volume.ToString() });
            sensor.Data.Add(new Datum { Key = "SPEED", Value = speed?.ToString(CultureInfo.InvariantCulture) });
            sensor.Data.Add(new Datum { Key = "ACCURACY", Value = accurancy?.ToString() });
            sensor.Data.Add(new Datum { Key = "GAP", Value = gap?.ToString() });
            sensor.Data.Add(new Datum { Key = "HEADWAY", Value = headway?.ToString() });
            sensor.Data.Add(new Datum { Key = "OCCUPANCY", Value = occupancy?.ToString(CultureInfo.InvariantCulture) });

            return sensor;
        }

        /// <summary>
        /// Emits one sensor for every known measure class, ordered by ProgressID, and not one per
        /// counted class. Counts are matched by class Description, and a class with no count gets
        /// 0. For example, classes A (ProgressID 1), B (2) and C (3) with counts A:2, B:1 give
        /// sensors with counts 2, 1 and 0. A counted name that matches no Description is not sent.
        /// </summary>
        private List<Sensor> GetOmniaSensorForCD(Dictionary<string, int> measures)
        {
            var sensorsForCD = new List<Sensor>();

            var measureClasses = manageClass.GetMeasureClasses().OrderBy(x => x.ProgressID).ToList();
            foreach (var mc in measureClasses)
            {
                var omniaDirectMeasurementDto = new Sensor();
                omniaDirectMeasurementDto.Data = new List<Datum>();

                if (!measures.TryGetValue(mc.Description, out int count))
                {
                    count = 0;
                }

                omniaDirectMeasurementDto.Data.Add(new Datum { Group = "PARAMETERCLASSID", Key = "PARAMETERCLASSID", Value = swarmConfig.ClassParameterID.ToString() });
                omniaDirectMeasurementDto.Data.Add(new Datum { Group = "PROGRESSCLASSID", Key = "PROGRESSCLASSID", Value = mc.ProgressID.ToString() });
                omniaDirectMeasurementDto.Data.Add(new Datum { Group = "COUNT", Key = "COUNT", Value = count.ToString() });

                sensorsForCD.Add(omniaDirectMeasurementDto);
            }
            return sensorsForCD;
        }

        private Measurement GetMeasurement(DateTime measuramentTime, List<Sensor> sensors)
        {
            var measurement = new Measurement
            {
                Measures = new List<Measure>()
            };

            var measure = new Measure();
            // The "s" format yields yyyy-MM-ddTHH:mm:ss, and Z is appended without converting the
            // value. A local time is therefore labelled as UTC unchanged.
            measure.MeasureTimeUTC = measuramentTime.ToString("s") + "Z";
            measure.Sensors = new List<Sensor>();
            measure.Sensors.AddRange(sensors);

            measurement.Measures.Add(measure);
            return measurement;
        }

        private async Task<bool> SendDetectorMeasurementAsync(string detectorGuid, Measurement measurement)
        {
            return await measureRestClient.PostDetectorMeasuresAsync(detectorGuid, measurement);
        }

        /// <summary>
        /// Both dictionaries are replaced with new instances rather than cleared, each under its
        /// own lock.
        /// </summary>
        private void CleanDictionaries()
        {
            lock (tmLock)
            {
                try
                {
                    countAggregateMeasuresForTm = new Dictionary<int, int>();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error on clear countAggregateMeasuresForTm dictionary", ex);
                }
            }

            lock (cdLock)
            {
                try
                {
                    countAggregateMeasuresForCd = new Dictionary<int, Dictionary<string, int>>();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error on clear countAggregateMeasuresForCd dictionary", ex);
                }
            }
        }
        #endregion

        #region members
        /// <summary>
        /// The locks are static, so all instances share them even though each instance has its own
        /// dictionaries.
        /// </summary>
        private static readonly object measuresLock = new object();
        private static readonly object tmLock = new object();
        private static readonly object cdLock = new object();
        #endregion
    }
}
