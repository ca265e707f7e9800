/*
 * Entry point that builds the dependency factory from the library extensions and then runs it
 * inside a generic host, either as a service or as a console app. BuildService picks the mode from
 * the arguments and from whether a debugger is attached. It then starts the registered services
 * from the host's ConfigureServices callback with a shared cancellation token. A finally block
 * cancels that token and ends the process once the host stops or fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.DependencyInjection.Unity;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Messaging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Config.Json;
using Braroro.Elvovia.TC.Libs.DataAccess;
using Braroro.Elvovia.TC.Libs.DataAccess.SqlServerClient;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Json.Newtonsoft;
using Braroro.Elvovia.TC.Libs.Logging.Serilog;
using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.Rest.Microsoft;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway;

namespace SwarmAdapter {
    public static class Program {
        /// <summary>
        /// Extensions are chained onto the singleton instance before Initialize is called, and
        /// BuildService receives that initialized instance.
        /// </summary>
        public static async Task Main(string[] args) {
            var dependencyFactory = DependencyFactory.Instance;

            dependencyFactory
                .UseDependencyInjectionUnity()

                .UseSerilog()
                .UseSerialization()
                .UseJsonConfigAdapter()
                .UseJsonNewtonsoft()
                .UseDataAccess()
                .UseProtocolSerializerBase()
                .UseAbstractions()
                .UsePubSub()
                .UseMessageBroker()
                .UseSqlServerClient()
                .UseMicrosoftRestClient()
                .UseAutoMapper()
                
                .Initialize();

            // Create host as service or application
            await BuildService(dependencyFactory, args);
        }

        /// <summary>
        /// Runs the host until it stops, then exits the process. On every path the finally block
        /// calls Environment.Exit(-1), so the exit code is -1 and a rethrown exception does not get
        /// back to the caller.
        /// </summary>
        public static async Task BuildService(IDependencyFactory dependencyFactory, string[] args) {
            // The token passed to StartServices and to the host run, and cancelled in finally so
            // that running services stop.
            var cancellation = new CancellationTokenSource();

            try {
                // Service mode is the default, and any first argument other than the exact string
                // "--service=false" keeps it. For example, "--service=true" or "--SERVICE=false"
                // both still run as a service.
                var isService = true;

                // With no arguments, whether a debugger is attached decides the mode: attached
                // means console, detached means service.
                if (args == null) {
                    isService = !Debugger.IsAttached;
                }
                else if (args?.Length == 0) {
                    isService = !Debugger.IsAttached;
                }
                else if (args.Length > 0 && args[0].Equals("--service=false")) {
                    isService = false;
                }

                if (isService) {
                    // Makes the executable's folder the working directory in service mode, so
                    // relative paths resolve there and not in the folder the service was started
                    // from.
                    Directory.SetCurrentDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
                }

                // The ConfigureServices callback ignores the services collection and only starts
                // the factory's services. The environment name follows the mode: Production for a
                // service, Development for a console app.
                var hostBuilder = new HostBuilder()
                    .ConfigureServices((hostContext, services) => {
                        // Configure and initialize services
                        dependencyFactory.StartServices(cancellation.Token);
                    })
                    .UseEnvironment(isService ? Environments.Production : Environments.Development);

                if (isService) {
                    // Run host as a service
                    await hostBuilder.RunAsServiceAsync(cancellation.Token);
                }
                else {
                    // Run host as a console app
                    await hostBuilder.RunConsoleAsync(cancellation.Token);
                }
            }
            catch (Exception ex) {
                // Logs the failure before rethrowing it; the finally block still runs afterwards.
                Logger.Error(ex);
                throw;
            }
            finally {
                // Cancel any running services
                cancellation?.Cancel();
                // Dispose runs after Cancel, so the token is cancelled before it becomes unusable.
                cancellation?.Dispose();

                Environment.Exit(-1);
            }
        }
    }
}
