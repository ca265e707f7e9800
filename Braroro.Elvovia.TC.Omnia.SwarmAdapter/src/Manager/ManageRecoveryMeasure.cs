/*
 * Aggregates recovery measures per detector and time slot into two kinds of counts and posts them
 * through the asset REST client. InsertMeasures groups incoming measures by detector external ID,
 * resolves the detector and moves each measurement time onto its aggregation slot. For each slot
 * it fills the two count dictionaries, sends both measurements and then empties the dictionaries.
 * The TM measurement carries the total number of measures, while the CD measurement carries one
 * count per measure class known to IManageClass. Because the dictionaries are per-instance state
 * reused slot after slot, counting, sending and clearing must run in that order, and only measures
 * from slots accepted by both posts are returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Omnia;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Rest;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Utilities;
using SL=Braroro.Elvovia.TC.Libs.Abstractions.Logging;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public class ManageRecoveryMeasure : IManageRecoveryMeasure
    {
        /// <summary>
        /// These locks are static and so shared by every instance, while the dictionaries they
        /// guard are instance fields; each lock serializes access to one dictionary.
        /// </summary>
        private static readonly object tmLock = new object();
        private static readonly object cdLock = new object();
        private readonly ISwarmConfig swarmConfig;
        private readonly IManageAsset manageAsset;
        private readonly IManageClass manageClass;
        private readonly IManageSubSystem manageSubSystem;
        private readonly IAssetRestClient measureRestClient;

        /// <summary>
        /// Total measure count per DetectorID for the slot being processed; CleanDictionaries
        /// replaces it with an empty dictionary after each slot.
        /// </summary>
        private Dictionary<int, int> countAggregateMeasuresForTm = new Dictionary<int, int>();
        /// <summary>
        /// Per DetectorID, a count of measures per class name for the slot being processed; also
        /// replaced after each slot.
        /// </summary>
        private Dictionary<int, Dictionary<string, int>> countAggregateMeasuresForCd = new Dictionary<int, Dictionary<string, int>>();


        public ManageRecoveryMeasure(ISwarmConfig swarmConfig, IManageAsset manageAsset, IManageClass manageClass, IManageSubSystem manageSubSystem,
            IAssetRestClient measureRestClient)
        {
            this.swarmConfig = swarmConfig ?? throw new ArgumentNullException(nameof(swarmConfig));
            this.manageAsset = manageAsset ?? throw new ArgumentNullException(nameof(manageAsset));
            this.manageClass = manageClass ?? throw new ArgumentNullException(nameof(manageClass));
            this.manageSubSystem = manageSubSystem ?? throw new ArgumentNullException(nameof(manageSubSystem));
            this.measureRestClient = measureRestClient ?? throw new ArgumentNullException(nameof(measureRestClient));
        }

        /// <summary>
        /// Returns the measures whose slot was posted successfully, so the caller can treat only
        /// those as done; an empty list means nothing was accepted.
        /// </summary>
        public IEnumerable<MeasureDto> InsertMeasures(List<MeasureDto> measureDtos, int aggregationTime)
        {
            List<MeasureDto> flushMeasures = new List<MeasureDto>();
            SubSystem subSystem = manageSubSystem.GetOrAddSubSystem();

            // A missing subsystem returns null rather than an empty list, so callers must check
            // for null before iterating.
            if (subSystem == null)
            {
                SL.Logger.Warn("SubSystem not found. No actions performed");
                return null;
            }

            // Each group holds every measure for one detector external ID; detectors are handled
            // one after another.
            foreach (IGrouping<string, MeasureDto> byExternalID in measureDtos.GroupBy(x => x.DetectorExsternalId))
            {
                var detectorExternalID = byExternalID.Key;
                var measuresForDetector = byExternalID.ToList();
                SL.Logger.Debug($"Insert recovery measure on DetectorExternaID \"{detectorExternalID}\". Measures: {measuresForDetector.Count}");
                MeasureDto firstMeasure = measuresForDetector.FirstOrDefault();
                if (firstMeasure != null)
                {
                    Detector detector = manageAsset.GetOrAddDetector(firstMeasure.DetectioUnitExsternalId, firstMeasure.DetectioUnitDescription,
                        firstMeasure.DetectorExsternalId, detectorExternalID, subSystem.SubSystemID);

                    // A detector that cannot be resolved skips its whole group, so none of its
                    // measures appear in the result.
                    if (detector == null)
                    {
                        SL.Logger.Debug("Detector not found. Recovery Measure not aggregate. DetectorExternalID: " + detectorExternalID);
                        continue;
                    }

                    // This overwrites MeasurementTime on the caller's own DTOs with the value from
                    // RoundUpDate and aggregationTime, so callers see the changed times
                    // afterwards.
                    foreach (MeasureDto m in measuresForDetector)
                    {
                        m.MeasurementTime = m.MeasurementTime.RoundUpDate(aggregationTime);
                    }

                    // Measures that RoundUpDate maps to the same time form one slot and are sent
                    // as one TM and one CD measurement.
                    foreach (var byTime in measuresForDetector.GroupBy(x => x.MeasurementTime))
                    {
                        var key = byTime.Key;
                        var measuresByTime = byTime.ToList();
                        AggregateMeasureByDetectorAndTime(detector, measuresByTime);
                        // The slot's measures are returned only if both posts succeed; if either
                        // fails, or either send is skipped, the whole slot is left out.
                        if (InsertDetectorMeasures(detector, key))
                        {
                            flushMeasures.AddRange(measuresByTime);
                        }

                        // Clearing after every slot keeps counts from one slot or detector from
                        // being added to the next one's measurements.
                        CleanDictionaries();
                    }
                }
            }
            return flushMeasures;
        }

        #region Private methods

        /// <summary>
        /// Adds this slot's measures to the shared counts. The TM count grows by the number of
        /// measures; the CD count grows by one per measure, but only for classes that ManageClass
        /// accepts.
        /// </summary>
        public void AggregateMeasureByDetectorAndTime(Detector detector, List<MeasureDto> measureDtos)
        {
            var sum = measureDtos.Count();

            // An exception inside either lock is logged and swallowed, so a failing update leaves
            // the count unchanged instead of stopping the batch.
            lock (tmLock)
            {
                try
                {
                    if (countAggregateMeasuresForTm.ContainsKey(detector.DetectorID))
                        countAggregateMeasuresForTm[detector.DetectorID] += sum;
                    else
                        countAggregateMeasuresForTm.Add(detector.DetectorID, sum);

                }
                catch (Exception ex)
                {
                    SL.Logger.Warn("Error on aggregate recovery tm measure", ex);
                }
            }

            foreach (var recoveryMeasure in measureDtos)
            {
                lock (cdLock)
                {
                    try
                    {
                        // ManageClass queries the subsystem and measure class once per measure; a
                        // rejected class is skipped and is not counted.
                        if (!ManageClass(recoveryMeasure.Class))
                            continue;

                        if (countAggregateMeasuresForCd.ContainsKey(detector.DetectorID))
                        {
                            // A null inner dictionary is replaced here, so the first class counted
                            // for it starts at 1.
                            if (countAggregateMeasuresForCd[detector.DetectorID] == null)
                            {
                                countAggregateMeasuresForCd[detector.DetectorID] = new Dictionary<string, int>();
                                countAggregateMeasuresForCd[detector.DetectorID].Add(recoveryMeasure.Class, 1);
                            }
                            else if (countAggregateMeasuresForCd[detector.DetectorID].ContainsKey(recoveryMeasure.Class))
                                countAggregateMeasuresForCd[detector.DetectorID][recoveryMeasure.Class]++;
                            else
                                countAggregateMeasuresForCd[detector.DetectorID].Add(recoveryMeasure.Class, 1);
                        }
                        else
                        {
                            Dictionary<string, int> classes = new Dictionary<string, int>();
                            classes.Add(recoveryMeasure.Class, 1);
                            countAggregateMeasuresForCd.Add(detector.DetectorID, classes);
                        }
                    }
                    catch (Exception e)
                    {
                        SL.Logger.Warn("Error on aggregate recovery cd measure", e);
                    }
                }
            }
        }

        /// <summary>
        /// Both measurements are built and sent in parallel, and this call blocks until both
        /// complete. A faulted task makes Task.WaitAll throw an AggregateException, which is not
        /// caught here or in InsertMeasures.
        /// </summary>
        private bool InsertDetectorMeasures(Detector detector, DateTime measureTime)
        {
            if (countAggregateMeasuresForTm.ContainsKey(detector.DetectorID))
            {
                Task<bool> resultTm = InsertTmDetectorMeasuresAsync(detector, measureTime);
                Task<bool> resultCd = InsertCdDetectorMeasuresAsync(detector, measureTime);
                Task.WaitAll(resultTm, resultCd);

                return resultTm.Result && resultCd.Result;
            }
            return false;
        }

        private async Task<bool> InsertTmDetectorMeasuresAsync(Detector detector, DateTime measureTime)
        {
            if (countAggregateMeasuresForTm.ContainsKey(detector.DetectorID))
            {
                // Example: three measures in the slot give volume 3, so VOLUME and COUNT are both
                // "3", ACCURACY is "100" and SPEED is left null.
                Sensor sensorForTM = GetOmniaSensorForTM(countAggregateMeasuresForTm[detector.DetectorID], null, 100);
                Measurement measurement = GetMeasurement(measureTime, new List<Sensor> { sensorForTM });
                return await SendDetectorMeasurementAsync(detector.GUID, measurement);
            }
            return false;
        }

        private async Task<bool> InsertCdDetectorMeasuresAsync(Detector detector, DateTime measureTime)
        {
            // The CD post needs at least one counted class and a detector parameter for the
            // configured class parameter; otherwise it returns false and so blocks the whole slot
            // from being returned.
            if (countAggregateMeasuresForCd.ContainsKey(detector.DetectorID)
                && manageClass.GetOrAddDetectorParameter(detector.DetectorID, swarmConfig.ClassParameterID) != null)
            {
                var classes = countAggregateMeasuresForCd[detector.DetectorID];
                var sensorsForCD = GetOmniaSensorForCD(classes);
                Measurement measurement = GetMeasurement(measureTime, sensorsForCD);
                return await SendDetectorMeasurementAsync(detector.GUID, measurement);
            }
            return false;
        }

        private bool ManageClass(string className)
        {
            SubSystem subSystem = manageSubSystem.GetOrAddSubSystem();

            if (subSystem == null)
            {
                SL.Logger.Warn("SubSystem not found. No actions performed");
                return false;
            }

            if (manageClass.GetOrAddMeasureClass(swarmConfig.ClassParameterID, className, subSystem.SubSystemID) == null)
            {
                SL.Logger.Warn("MeasureClass not correctly managed. No actions performed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every key is always added; a null argument gives a Datum whose Value is null rather than
        /// leaving the key out.
        /// </summary>
        private Sensor GetOmniaSensorForTM(int volume, int? speed = default, int? accurancy = null, int? gap = null, int? headway = null, int? occupancy = default)
        {
            var sensor = new Sensor
            {
                Data = new List<Datum>()
            };
            // VOLUME and COUNT carry the same number.
            sensor.Data.Add(new Datum { Key = "VOLUME", Value = volume.ToString() });
            sensor.Data.Add(new Datum { Key = "COUNT", Value = volume.ToString() });
            sensor.Data.Add(new Datum { Key = "SPEED", Value = speed?.ToString(CultureInfo.InvariantCulture) });
            sensor.Data.Add(new Datum { Key = "ACCURACY", Value = accurancy?.ToString() });
            sensor.Data.Add(new Datum { Key = "GAP", Value = gap?.ToString() });
            sensor.Data.Add(new Datum { Key = "HEADWAY", Value = headway?.ToString() });
            sensor.Data.Add(new Datum { Key = "OCCUPANCY", Value = occupancy?.ToString(CultureInfo.InvariantCulture) });
            return sensor;
        }

        private List<Sensor> GetOmniaSensorForCD(Dictionary<string, int> measures)
        {
            List<Sensor> sensors = new List<Sensor>();
            // One sensor is built for every known measure class in ProgressID order, not only for
            // the classes seen in this slot.
            foreach (MeasureClass m in manageClass.GetMeasureClasses().OrderBy(x => x.ProgressID).ToList())
            {
                var sensor = new Sensor();
                sensor.Data = new List<Datum>();
                int measure = 0;
                // Classes are matched by Description against the counted class names, and an
                // absent class is reported as 0. Example: classes with ProgressID 1 and 2 and
                // counts {second: 3} give COUNT values "0" and "3".
                if (!measures.TryGetValue(m.Description, out measure))
                {
                    measure = 0;
                }

                sensor.Data.Add(new Datum { Group = "PARAMETERCLASSID", Key = "PARAMETERCLASSID", Value = swarmConfig.ClassParameterID.ToString() });
                sensor.Data.Add(new Datum { Group = "PROGRESSCLASSID", Key = "PROGRESSCLASSID", Value = m.ProgressID.ToString() });
                sensor.Data.Add(new Datum { Group = "COUNT", Key = "COUNT", Value = measure.ToString() });

                sensors.Add(sensor);
            }
            return sensors;
        }

        private Measurement GetMeasurement(DateTime measuramentTime, List<Sensor> sensors)
        {
            var measurement = new Measurement
            {
                Measures = new List<Measure>()
            };
            var measure = new Measure();
            // The "s" format gives yyyy-MM-ddTHH:mm:ss, and "Z" is appended with no time-zone
            // conversion, so the time is sent exactly as stored.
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
                    SL.Logger.Warn("Error on clear recovery countAggregateMeasuresForTm dictionary", ex);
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
                    SL.Logger.Warn("Error on clear recovery countAggregateMeasuresForCd dictionary", ex);
                }
            }
        }

        #endregion
    }
}
