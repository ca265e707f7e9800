// Stands in for the maker's abstractions library: logging, clock, extensions, hosting, mapping, config and REST contracts.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    public static class Clock
    {
        public static DateTime Now => DateTime.UtcNow;
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseAbstractions(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    /// <summary>
    /// Static log front; writes to whatever Serilog logger UseSerilog set up.
    /// </summary>
    public static class Logger
    {
        public static void Debug(string message) => Serilog.Log.Debug(message);

        public static void Info(string message) => Serilog.Log.Information(message);

        public static void Warn(string message, Exception ex = null) => Serilog.Log.Warning(ex, message);

        public static void Error(Exception ex) => Serilog.Log.Error(ex, ex.Message);
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Rounds up to the next whole multiple of period seconds; a time on a boundary stays.
        /// </summary>
        public static DateTime RoundUpToPeriod(this DateTime time, int period)
        {
            long ticks = period * TimeSpan.TicksPerSecond;
            return new DateTime((time.Ticks + ticks - 1) / ticks * ticks, time.Kind);
        }

        public static string ToStringUtc(this DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        public static string ReadAsString(this HttpContent content) => content.ReadAsStringAsync().GetAwaiter().GetResult();
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public class TimerOptions
    {
        /// <summary>Seconds between two ticks.</summary>
        public int Interval { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    /// <summary>
    /// A hosted service that can run OnTimerElapsed every TimerOptions.Interval seconds.
    /// </summary>
    public abstract class HostedServiceBase : BackgroundService
    {
        private Timer timer;

        protected void StartTimer(TimerOptions options)
        {
            var interval = TimeSpan.FromSeconds(options.Interval);
            timer = new Timer(OnTimerElapsed, null, interval, interval);
        }

        protected virtual void OnTimerElapsed(object state)
        {
        }

        public override void Dispose()
        {
            timer?.Dispose();
            base.Dispose();
        }
    }

    public static class HostBuilderExtensions
    {
        public static Task RunAsServiceAsync(this IHostBuilder hostBuilder, CancellationToken cancellationToken) => hostBuilder.Build().RunAsync(cancellationToken);
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Mapping
{
    public interface IMapperConfig
    {
    }

    public interface IMapperResolver
    {
        T Map<T>(object source);
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Messaging
{
    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseProtocolSerializerBase(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Rest
{
    public interface IRestClientConfig
    {
        string BaseAddress { get; set; }
        /// <summary>Seconds before a request times out.</summary>
        int Timeout { get; set; }
    }

    public interface IRestRequest
    {
        HttpMethod Method { get; set; }
        void AddHeaderAccept(string mediaType);
        void AddStringContent(string content, string mediaType);
    }

    public interface IRestClient
    {
        IRestRequest CreateRequest();
        HttpResponseMessage SendRequest(IRestRequest request);
    }
}
