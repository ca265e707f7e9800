/*
 * An on/off flag plus TimerOptions, whose Interval gives the seconds between timer ticks.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public class TaskEventRecoveryConfig : ITaskEventRecoveryConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions Timer { get; set; }
    }
}
