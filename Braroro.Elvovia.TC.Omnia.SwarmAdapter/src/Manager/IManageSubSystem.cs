/*
 * A parameterless get-or-add, so the subsystem's identity comes from the implementation.
 */
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public interface IManageSubSystem
    {
        public SubSystem GetOrAddSubSystem();
    }
}
