/*
 * Settable DENM service base address and request timeout in seconds.
 */
namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    public class DenmRestClientConfig : IDenmRestClientConfig
    {
        public string BaseAddress { get; set; }
        public int Timeout { get; set; }
    }
}
