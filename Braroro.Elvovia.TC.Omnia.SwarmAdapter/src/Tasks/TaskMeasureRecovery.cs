/*
 * Timer-driven task that recovers measures using a time cutoff. It selects measures from
 * IManageRecovery relative to that cutoff and inserts them through IManageRecoveryMeasure with the
 * configured aggregation time. It then removes each returned measure from the recovery store and
 * deletes the batch through IManageMeasure. Unlike the other tasks, the whole run is synchronous
 * inside the timer callback.
 */
using System;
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
using Clock = Braroro.Elvovia.TC.Libs.Abstractions.Clock;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Tasks {
    public class TaskMeasureRecovery : HostedServiceBase {
        private readonly IManageRecovery manageRecovery;
        private readonly IManageMeasure manageMeasure;
        private readonly ITaskMeasureRecoveryConfig recoveryConfig;
        private readonly IManageRecoveryMeasure manageRecoveryMeasure;

        public TaskMeasureRecovery(IManageRecovery manageRecovery, IManageMeasure manageMeasure, ITaskMeasureRecoveryConfig recoveryConfig, IManageRecoveryMeasure manageRecoveryMeasure) {
            this.manageMeasure = manageMeasure ?? throw new ArgumentNullException(nameof(manageMeasure));
            this.manageRecovery = manageRecovery ?? throw new ArgumentNullException(nameof(manageRecovery));
            this.recoveryConfig = recoveryConfig ?? throw new ArgumentNullException(nameof(recoveryConfig));
            this.manageRecoveryMeasure = manageRecoveryMeasure ?? throw new ArgumentNullException(nameof(manageRecoveryMeasure));
        }

        /// <summary>
        /// Starts the timer only when recoveryConfig.Enabled is true; otherwise it logs once and
        /// does nothing more.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken) {
            if (!this.recoveryConfig.Enabled) {
                Logger.Info("TaskMeasureRecovery is not enable");
                return Task.CompletedTask;
            }

            this.StartTimer(this.recoveryConfig.Timer);

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state) {
            Logger.Info("START TaskMeasureRecovery ");

            RecoveryMeasure();

            Logger.Info("END TaskMeasureRecovery ");
        }

        /// <summary>
        /// Runs to completion before OnTimerElapsed logs "END". Any exception skips the remaining
        /// steps for this tick and is logged as a warning.
        /// </summary>
        private void RecoveryMeasure() {
            try {
                // The cutoff is GetMeasureOlderThan minutes before Clock.Now. For example, a value
                // of 30 at 10:00 gives 09:30.
                var getMeasureFrom = Clock.Now.AddMinutes(-this.recoveryConfig.GetMeasureOlderThan);
                var measure = this.manageRecovery.SelectMeasuresFrom(getMeasureFrom)?.ToList();

                // A null or empty selection ends the tick with nothing inserted or deleted.
                if (measure == null || measure.Any() == false) {
                    Logger.Info($"No measure to recover. Recovery time: {getMeasureFrom}");
                    return;
                }

                Logger.Info($"Recovery Measure to insert: {measure.Count} - Recovery time: {getMeasureFrom}");

                // AggregationTime sets the aggregation period for the recovered measures.
                var measureToDelete = this.manageRecoveryMeasure.InsertMeasures(measure, this.recoveryConfig.AggregationTime)?.ToList();

                // Uses ?. because InsertMeasures can return null, in which case the count logs as
                // empty.
                Logger.Debug($"Measure to delete after task recovery: {measureToDelete?.Count} ");

                if (measureToDelete != null && measureToDelete.Count > 0) {
                    // Each returned item is removed from the recovery store first, and the same
                    // list is then passed to RemoveMeasures. The result of RemoveRecoveryMeasure
                    // is not checked.
                    foreach (var item in measureToDelete) {
                      this.manageRecovery.RemoveRecoveryMeasure(item);
                    }

                    this.manageMeasure.RemoveMeasures(measureToDelete);
                }
            }
            catch (Exception ex) {
                Logger.Warn("Error on manage revovery measures", ex);
            }
        }
    }
}
