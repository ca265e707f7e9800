/*
 * Resolves the sub-system named in configuration, loading it from the data layer or inserting it
 * when absent, and caches the result for later calls. A static lock guards the cache, so
 * concurrent first calls do the select-or-insert one at a time. A null outcome (insert failure,
 * still not found after insert, or an exception) leaves the cache empty, so the next call tries
 * again.
 */
using System;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public class ManageSubSystem : IManageSubSystem
    {
        private SubSystem subSystem = null;
        private static readonly object subSystemLock = new object();

        private readonly ISwarmConfig swarmConfig;
        private readonly IDAOSubSystem daoSubSystem;

        public ManageSubSystem(ISwarmConfig swarmConfig, IDAOSubSystem daoSubSystem)
        {
            this.swarmConfig = swarmConfig ?? throw new ArgumentNullException(nameof(swarmConfig));
            this.daoSubSystem = daoSubSystem ?? throw new ArgumentNullException(nameof(daoSubSystem));
        }

        public SubSystem GetOrAddSubSystem()
        {
            // This check runs before the lock on every call, so a blank name returns null even
            // when a sub-system was cached earlier.
            if (string.IsNullOrWhiteSpace(swarmConfig.SubSystemName))
            {
                Logger.Warn("Config 'SubSystemName' is empty or null");
                return null;
            }
            lock (subSystemLock)
            {
                try
                {
                    // Once set, the cached object is returned without querying the database or
                    // comparing it with the current SubSystemName.
                    if (subSystem == null)
                    {
                        Logger.Debug("Find SubSystem \"" + swarmConfig.SubSystemName + "\" on db");
                        subSystem = this.daoSubSystem.SelectSubSystem(swarmConfig.SubSystemName);
                        if (subSystem == null)
                        {
                            Logger.Debug("SubSystem \"" + swarmConfig.SubSystemName + "\" not found. Insert new one.");
                            if (this.daoSubSystem.InsertSubSytem(swarmConfig.SubSystemName))
                            {
                                // The row is read back after inserting, because InsertSubSytem
                                // only reports success or failure.
                                subSystem = this.daoSubSystem.SelectSubSystem(swarmConfig.SubSystemName);
                            }
                            else
                            {
                                Logger.Warn("Error on insert SubSystem. Name = " + swarmConfig.SubSystemName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error on retrieve subsystem info", ex);
                }
            }
            // This read happens outside the lock. After a caught exception it returns null,
            // because the DAO is only called while nothing is cached.
            return subSystem;
        }
    }
}
