using Braroro.Elvovia.TC.Libs.Abstractions.Rest;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    /// <summary>
    /// Address and timeout of the DENM service that hazard warnings are posted to.
    /// </summary>
    public interface IDenmRestClientConfig : IRestClientConfig
    {
    }
}
