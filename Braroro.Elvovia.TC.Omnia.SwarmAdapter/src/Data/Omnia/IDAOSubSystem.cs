/*
 * Inserts or looks up a subsystem by its name, returning a bool or the SubSystem model.
 */
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia
{
    public interface IDAOSubSystem
    {
        public bool InsertSubSytem(string subSystemName);
        public SubSystem SelectSubSystem(string subSystemName);
    }
}
