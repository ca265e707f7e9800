/*
 * Registers the adapter's dependencies when the factory initializes: four timer-driven task
 * classes through RegisterService, a named mapper configuration, the managers, event managers,
 * data-access objects and REST client through RegisterTypeAsSingleton, and seven config interfaces
 * through RegisterConfig. Program.Main chains the library extensions onto
 * DependencyFactory.Instance and then calls Initialize. Program.BuildService later calls
 * StartServices on the same factory, so every type the tasks take in their constructors has to be
 * registered here.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.Messaging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Mapper;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Rest;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Tasks;

namespace SwarmAdapter {
    /// <summary>
    /// Sealed factory that passes itself as the type argument to DependencyFactoryBase and is
    /// reached through the static Instance property, both in Program and in Utils.GetDbLink.
    /// </summary>
    public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory> {
        protected override void OnInitialize() {
            // The four task classes are registered with no arguments; each one takes its config
            // interface and managers from the registrations further down.
            this.RegisterService<TaskMessage>(

            );

            this.RegisterService<TaskMeasureRecovery>(

            );

            this.RegisterService<TaskEventRecovery>(

            );

            this.RegisterService<TaskMeasure>(

            );

            // The mapper configuration is registered under its full type name, so a lookup by that
            // name returns this Mappings registration.
            RegisterTypeAsSingleton<IMapperConfig, Mappings>(typeof(Mappings).FullName);
            // Each manager interface maps to exactly one implementation; registering a second one
            // for the same interface would decide which one the tasks receive.
            RegisterTypeAsSingleton<IManageRecovery, ManageRecovery>();
            RegisterTypeAsSingleton<IManageMeasure, ManageMeasure>();
            RegisterTypeAsSingleton<IManageAsset, ManageAsset>();
            RegisterTypeAsSingleton<IManageClass, ManageClass>();
            RegisterTypeAsSingleton<IManageSubSystem, ManageSubSystem>();
            RegisterTypeAsSingleton<IManageRecoveryMeasure, ManageRecoveryMeasure>();
            RegisterTypeAsSingleton<IManageStatus, ManageStatus>();
            // Event managers: TaskEventRecovery depends on ISwarmEventManager.
            RegisterTypeAsSingleton<ISwarmEventManager, SwarmEventManager>();
            RegisterTypeAsSingleton<IOmniaEventManager, OmniaEventManager>();
            RegisterTypeAsSingleton<IDenmEventManager, DenmEventManager>();
            // Data-access objects and the asset REST client that the managers can depend on.
            RegisterTypeAsSingleton<IDAOAsset, DAOAsset>();
            RegisterTypeAsSingleton<IDAOClass, DAOClass>();
            RegisterTypeAsSingleton<IDAOSubSystem, DAOSubSystem>();
            RegisterTypeAsSingleton<IAssetRestClient, AssetRestClient>();

            // Config bindings; each task reads its Enabled flag and Timer from its own config
            // interface.
            this.RegisterConfig<ISwarmConfig, SwarmConfig>();
            this.RegisterConfig<IItemsMapperConfig, ItemsMapperConfig>();
            this.RegisterConfig<ITaskMessageConfig, TaskMessageConfig>();
            this.RegisterConfig<ITaskMeasureRecoveryConfig, TaskMeasureRecoveryConfig>();
            this.RegisterConfig<ITaskEventRecoveryConfig, TaskEventRecoveryConfig>();
            this.RegisterConfig<ITaskMeasureConfig, TaskMeasureConfig>();
            this.RegisterConfig<IDenmRestClientConfig, DenmRestClientConfig>();

            // Adds the Omnia server gateway registrations last, after the adapter's own types.
            this.UseOmniaServerGateway();
        }
    }
}
