/*
 * Read-only measure recovery settings: a switch, TimerOptions and two integers; unlike the
 * neighbouring task configs, nothing here has a setter.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public interface ITaskMeasureRecoveryConfig
    {
        public TimerOptions Timer { get; }
        public bool Enabled { get; }
        public int GetMeasureOlderThan { get; }
        public int AggregationTime { get; }
    }
}
