/*
 * Holds a settable on/off switch and TimerOptions for the measure task.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public interface ITaskMeasureConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions Timer { get; set; }
    }
}
