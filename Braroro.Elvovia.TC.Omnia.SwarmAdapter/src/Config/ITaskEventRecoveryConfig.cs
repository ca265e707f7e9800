/*
 * Pairs an on/off switch with TimerOptions settings for the event recovery task.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public interface ITaskEventRecoveryConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions Timer { get; set; }
    }
}
