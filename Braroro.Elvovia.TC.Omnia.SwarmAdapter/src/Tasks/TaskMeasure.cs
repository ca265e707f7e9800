/*
 * Timer-driven task that moves realtime measures. It selects the measures due for sending, inserts
 * them, then removes each returned measure from the recovery side through IManageRecovery and
 * deletes the whole returned batch through IManageMeasure. The run on each tick is
 * fire-and-forget, and any exception stops the rest of that run and is logged as a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Tasks {
    public class TaskMeasure : HostedServiceBase {
        private readonly ITaskMeasureConfig config;
        private readonly IManageMeasure manageMeasure;
        private readonly IManageRecovery manageRecovery;

        public TaskMeasure(ITaskMeasureConfig config, IManageMeasure manageMeasure, IManageRecovery manageRecovery) {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.manageMeasure = manageMeasure ?? throw new ArgumentNullException(nameof(manageMeasure));
            this.manageRecovery = manageRecovery ?? throw new ArgumentNullException(nameof(manageRecovery));
        }

        /// <summary>
        /// When Enabled is false the timer is never started and the task stays idle.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken) {
            if (!this.config.Enabled) {
                Logger.Info("TaskMeasure is not enable");
                return Task.CompletedTask;
            }

            this.StartTimer(this.config.Timer);

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state) {
            Logger.Info("START TaskMeasure ");

            // Not awaited, because SendMeasures is async void; "END" can be logged while the
            // removals are still running.
            SendMeasures();

            Logger.Info("END TaskMeasure ");


        }

        public async void SendMeasures()
        {
            try
            {
                // The timer interval is passed as the selection window. A null result becomes an
                // empty list, which is still handed to InsertMeasures.
                var measures = this.manageMeasure.SelectMeasuresToSend(this.config.Timer.Interval) ?? new List<MeasureDto>();

                Logger.Info($"Realtime Measure to insert: {measures.Count}");

                // The measures InsertMeasures returns are the ones removed below. A null or empty
                // result ends the run with nothing deleted.
                var toDelete = this.manageMeasure.InsertMeasures(measures)?.ToList();
                if (toDelete == null || toDelete.Any() == false)
                {
                    return;
                }

                Logger.Debug($"Measure to delete: {toDelete.Count}");

                foreach (var measure in toDelete)
                {
                    // Removals are awaited one at a time in list order. If one throws, the
                    // remaining measures and RemoveMeasures are skipped for this tick.
                    var resultRecovery = await this.manageRecovery.RemoveRealtimeMeasure(measure);

                    // The result only chooses the log message; a false result does not keep the
                    // measure out of the batch deleted afterwards.
                    if (resultRecovery)
                    {
                        Logger.Debug("Measure removed successfully. " + $"DetectorExternalID: {measure.DetectorExsternalId} - Measure time: {measure.MeasurementTime} - Class: {measure.Class}");
                    }
                    else
                    {
                        Logger.Debug("Measure not removed. " + $"DetectorExternalID: {measure.DetectorExsternalId} - Measure time: {measure.MeasurementTime} - Class: {measure.Class}");
                    }
                }

                // Deletes the full toDelete list, including measures whose recovery removal
                // returned false.
                this.manageMeasure.RemoveMeasures(toDelete);
            }
            catch (Exception ex)
            {
                // Catching here keeps failures inside the async void method, so the next tick runs
                // normally.
                Logger.Warn("Error on send measures", ex);
            }
        }
    }
}
