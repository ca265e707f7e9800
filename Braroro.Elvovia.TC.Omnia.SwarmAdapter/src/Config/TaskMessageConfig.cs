/*
 * On/off flag and the topic name messages are received on.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public class TaskMessageConfig : ITaskMessageConfig
    {
        public bool Enabled { get; set; }
        public string ReceiveMessageTopic { get; set; }
    }
}
