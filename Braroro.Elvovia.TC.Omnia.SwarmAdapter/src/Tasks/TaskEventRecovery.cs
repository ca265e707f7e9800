/*
 * Hosted task that, while enabled in its config, starts a timer. On each tick it fires a
 * fire-and-forget sync of events through ISwarmEventManager. Sync failures are logged as warnings
 * and never leave the callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Tasks {
    public class TaskEventRecovery : HostedServiceBase {
        private readonly ITaskEventRecoveryConfig config;
        private readonly ISwarmEventManager swarmEventManager;

        public TaskEventRecovery(ITaskEventRecoveryConfig config, ISwarmEventManager swarmEventManager) {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.swarmEventManager = swarmEventManager ?? throw new ArgumentNullException(nameof(swarmEventManager));
        }

        /// <summary>
        /// Returns a completed task whether or not the task is enabled; the work happens only in
        /// timer ticks.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken) {
            if (!this.config.Enabled) {
                Logger.Info("the  TaskEventRecovery is not enable");
                return Task.CompletedTask;
            }

            // When disabled, the timer is never started, so OnTimerElapsed never runs.
            this.StartTimer(this.config.Timer);

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state) {
            Logger.Info("START TaskEventRecovery ");

                // RecoveryEvent is async void and not awaited, so "END" is logged as soon as
                // SyncEvents first yields, not when the sync has finished.
                RecoveryEvent();

            Logger.Info("END TaskEventRecovery ");
        }
       
        /// <summary>
        /// The try/catch keeps exceptions from SyncEvents inside this async void method; without it
        /// they would be raised outside any caller.
        /// </summary>
        private async void RecoveryEvent()
        {
            try
            {
                await this.swarmEventManager.SyncEvents();
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on Sync events", ex);
            }

        }
    }
}
