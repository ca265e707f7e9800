/*
 * Keeps measures in a SQLite store for recovery: callers can add a measure, delete one by id or by
 * detection unit, detector and time, and read back all measures at or before a given time. Every
 * public method first checks the recovery config's Enabled flag. When it is off, writes report
 * true and the read returns null, without opening the database. Each call opens and disposes its
 * own SwarmContext from the configured connection string, so no context is shared between calls.
 * Exceptions are logged as warnings and turned into false or null rather than rethrown.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
    using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
    using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data;
    using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;
    using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
    using Logging = Braroro.Elvovia.TC.Libs.Abstractions.Logging;

    public class ManageRecovery : IManageRecovery
    {
        private readonly ISwarmConfig swarmConfig;
        private readonly ITaskMeasureRecoveryConfig config;
        private readonly IMapperResolver mapper;

        /// <summary>
        /// Any null dependency throws ArgumentNullException here, so the other methods use the
        /// fields without null checks.
        /// </summary>
        public ManageRecovery(ISwarmConfig swarmConfig, ITaskMeasureRecoveryConfig config, IMapperResolver mapper)
        {
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.swarmConfig = swarmConfig ?? throw new ArgumentNullException(nameof(swarmConfig));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Maps the DTO to the Measure model and returns true only when SaveChangesAsync reports at
        /// least one written row.
        /// </summary>
        public async Task<bool> Add(MeasureDto measure)
        {
            if (!this.IsEnabled())
            {
                // When recovery is disabled this still reports success, although nothing is
                // stored.
                return true;
            }

            try
            {
                var measureDbModel = this.mapper.Map<Measure>(measure);
                using (var context = new SwarmContext(this.swarmConfig.SqliteConnectionString))
                {
                    await context.AddAsync(measureDbModel);
                    return await context.SaveChangesAsync() > 0;
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Warn("Error on add measure on sqlite", ex);
            }

            return false;
        }

        public async Task<bool> RemoveRecoveryMeasure(MeasureDto measure)
        {
            if (!this.IsEnabled())
            {
                return true;
            }

            try
            {
                var removeEntity = 0;
                using (var context = new SwarmContext(this.swarmConfig.SqliteConnectionString))
                {
                    // Looks the row up by id. If no row matches, SaveChangesAsync still runs but
                    // writes nothing, so the method returns false.
                    var entity = context.Measures.FirstOrDefault(x => x.Id == measure.Id);

                    if (entity != null)
                    {
                        context.Measures.Remove(entity);
                    }

                    removeEntity = await context.SaveChangesAsync();
                }

                return removeEntity > 0;
            }
            catch (Exception ex)
            {
                Logging.Logger.Warn("Error on Remove Recovery Measure on sqlite", ex);
            }

            return false;
        }

        public async Task<bool> RemoveRealtimeMeasure(MeasureDto measure)
        {
            if (!this.IsEnabled())
            {
                return true;
            }

            try
            {
                var removeEntity = 0;
                using (var context = new SwarmContext(this.swarmConfig.SqliteConnectionString))
                {
                    // A match needs the same detection unit external id, the same detector
                    // external id and an exact measure time. Only the first matching row is
                    // removed, even when several share these values.
                    var entity = context.Measures.FirstOrDefault(x => x.DetectioUnitExsternalId.Equals(measure.DetectioUnitExsternalId) && x.DetectorExsternalId.Equals(measure.DetectorExsternalId) && x.MeasureTime == measure.MeasurementTime);

                    if (entity != null)
                    {
                        context.Measures.Remove(entity);
                    }

                    removeEntity = await context.SaveChangesAsync();
                }

                return removeEntity > 0;
            }
            catch (Exception ex)
            {
                Logging.Logger.Warn("Error on Remove Realtime Measure on sqlite", ex);
            }

            return false;
        }

        public IEnumerable<MeasureDto> SelectMeasuresFrom(DateTime from)
        {
            if (!this.IsEnabled())
            {
                // Callers must handle null here: it means recovery is disabled, and the same null
                // is returned when the query fails.
                return null;
            }

            Logging.Logger.Debug($"Search recovery measure with MeasureTime <= {from}");
            try
            {
                using (var context = new SwarmContext(this.swarmConfig.SqliteConnectionString))
                {
                    // The date is an inclusive upper bound. For example, with from at 10:00, rows
                    // at 09:00 and 10:00 are selected and a row at 10:01 is not.
                    var entities = context.Measures.Where(x => x.MeasureTime <= from).ToList();

                    var results = new List<MeasureDto>();
                    if (entities != null && entities.Count > 0)
                    {
                        foreach (var entity in entities)
                        {
                            var mappedEntity = this.mapper.Map<MeasureDto>(entity);
                            // Rows the mapper turns into null are dropped, so the logged count can
                            // be lower than the number of rows read.
                            if (mappedEntity != null)
                            {
                                results.Add(mappedEntity);
                            }
                        }
                    }

                    Logging.Logger.Debug($"Measure to recover: {results.Count}");
                    return results;
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Warn($"Error on Select recovery Measures From date <= {from}", ex);
            }

            return null;
        }

        /// <summary>
        /// Enabled is read from the config on every call rather than cached in the constructor.
        /// </summary>
        private bool IsEnabled()
        {
            return this.config.Enabled;
        }
    }
}
