/*
 * Creates and looks up the Omnia subsystem row the adapter's assets hang under. The row is found
 * by name, while inserted assets find it by the GUID written here from configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia
{
    /// <summary>
    /// A new subsystem takes the configured SubSystemUid as its GUID, the uid its assets name.
    /// </summary>
    public class DAOSubSystem : DAOBase, IDAOSubSystem
    {
        /// <summary>
        /// Only SubSystemUid is read from it.
        /// </summary>
        private readonly ISwarmConfig swarmConfig;

        public DAOSubSystem(ISwarmConfig swarmConfig, IMapperResolver mapper) : base(mapper)
        {
            this.swarmConfig = swarmConfig ?? throw new ArgumentNullException(nameof(swarmConfig));
        }

        /// <summary>
        /// The name comes from the argument but the GUID always from configuration, so two inserts
        /// under different names get the same GUID.
        /// </summary>
        public bool InsertSubSytem(string subSystemName)
        {
            return Execute("INSERT INTO SubSystems (Name, GUID) VALUES (@Name, @GUID)",
                new Dictionary<string, object> { ["@Name"] = subSystemName, ["@GUID"] = swarmConfig.SubSystemUid });
        }

        public SubSystem SelectSubSystem(string subSystemName)
        {
            return Select<SubSystem>("SELECT * FROM SubSystems WHERE Name = @Name", new Dictionary<string, object> { ["@Name"] = subSystemName }).FirstOrDefault();
        }
    }
}
