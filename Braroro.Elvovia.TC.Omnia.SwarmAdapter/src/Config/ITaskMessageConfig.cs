/*
 * Combines a settable on/off switch with a get-only name of the topic messages are received on.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public interface ITaskMessageConfig
    {
        public bool Enabled { get; set; }
        public string ReceiveMessageTopic { get; }
    }
}
