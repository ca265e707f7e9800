using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.DependencyInjection.Unity;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Messaging;
using Braroro.Elvovia.TC.Libs.Config.Json;
using Braroro.Elvovia.TC.Libs.DataAccess;
using Braroro.Elvovia.TC.Libs.DataAccess.SqlServerClient;
using Braroro.Elvovia.TC.Libs.Json.Newtonsoft;
using Braroro.Elvovia.TC.Libs.Logging.Serilog;
using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.Rest.Microsoft;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The adapter's composition root built as Program builds it, on fresh stores, with the
    /// stand-in server on the address appsettings.json names.
    /// </summary>
    public sealed class AdapterFixture : IDisposable
    {
        private readonly WebApplication server;

        public AdapterFixture()
        {
            // File.Delete does nothing when the file is absent, so a first run needs no check;
            // deleting before Initialize gives each run empty stores.
            File.Delete("swarm.db");
            File.Delete("omnia.db");
            SwarmAdapter.DependencyFactory.Instance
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
            // The address has to match the one the adapter's configuration names, or the adapter's
            // calls would miss this server.
            server = OmniaServer.Program.Create("http://127.0.0.1:5080");
            server.StartAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Resolves from the same static factory that the constructor initialized, so every test in
        /// the collection shares one container.
        /// </summary>
        public T Resolve<T>() => ((IDependencyResolver)SwarmAdapter.DependencyFactory.Instance).Resolve<T>();

        /// <summary>The requests the stand-in server took that contain the text.</summary>
        public static List<string> Requests(string text) => OmniaServer.Program.Requests.Where(r => r.Contains(text)).ToList();

        public static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            // The condition is checked once more after the loop, so one that turns true during the
            // last sleep still passes.
            Assert.True(condition());
        }

        /// <summary>
        /// Only the server is stopped; the database files stay until the next run's constructor
        /// deletes them.
        /// </summary>
        public void Dispose() => server.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// xUnit creates one AdapterFixture for all classes marked [Collection("Adapter")] and runs
    /// those classes one after another, so they share the server and its request log.
    /// </summary>
    [CollectionDefinition("Adapter")]
    public class AdapterCollection : ICollectionFixture<AdapterFixture>
    {
    }

    /// <summary>An HTTP endpoint that answers every request with the status and body set last.</summary>
    public sealed class Responder : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public Responder(string prefix)
        {
            // HttpListener needs the prefix to end with "/", as the tests' addresses do.
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The accept loop runs in the background; the constructor returns as soon as listening
            // has started.
            Task.Run(Answer);
        }

        public int Status { get; set; } = 200;

        public string Body { get; set; } = string.Empty;

        /// <summary>
        /// Status and Body are read as each request arrives, so a test that changes them between
        /// calls changes the next answer.
        /// </summary>
        private async Task Answer()
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    context.Response.StatusCode = Status;
                    // An empty Body writes no bytes, giving a response with only the status code.
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Body));
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // GetContextAsync fails once Dispose closes the listener, and this return is
                    // how the loop ends.
                    return;
                }
            }
        }

        public void Dispose() => listener.Close();
    }
}
