using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public class TaskMeasureRecoveryConfig : ITaskMeasureRecoveryConfig
    {
        public TimerOptions Timer { get; set; }
        public bool Enabled { get; set; }
        /// <summary>Minutes a measure waits in the recovery store before it is recovered.</summary>
        public int GetMeasureOlderThan { get; set; }
        /// <summary>Seconds of one aggregation slot.</summary>
        public int AggregationTime { get; set; }
    }
}
