// Stands in for the maker's adapter libraries: Serilog logging, Newtonsoft JSON, the JSON config adapter, AutoMapper mapping, the HttpClient REST client and pub/sub.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using AutoMapper;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Braroro.Elvovia.TC.Libs.Logging.Serilog
{
    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseSerilog(this IDependencyFactory dependencyFactory)
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
            return dependencyFactory;
        }
    }
}

namespace Braroro.Elvovia.Libs.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize(object value);
        T Deserialize<T>(string json);
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseSerialization(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.Json.Newtonsoft
{
    public class JsonSerializer : IJsonSerializer
    {
        public string Serialize(object value) => JsonConvert.SerializeObject(value);

        public T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseJsonNewtonsoft(this IDependencyFactory dependencyFactory) => dependencyFactory.RegisterTypeAsSingleton<IJsonSerializer, JsonSerializer>();
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    public interface IConfigAdapter
    {
        T Load<T>(string section);
    }

    public static class DependencyFactoryExtensions
    {
        /// <summary>
        /// Registers the section named after TTo, read once now, as the TFrom config.
        /// </summary>
        public static IDependencyFactory RegisterConfig<TFrom, TTo>(this IDependencyFactory dependencyFactory) where TTo : TFrom
        {
            var adapter = ((IDependencyResolver)dependencyFactory).Resolve<IConfigAdapter>();
            return dependencyFactory.RegisterInstance<TFrom>(adapter.Load<TTo>(typeof(TTo).Name));
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Config.Json
{
    /// <summary>
    /// Reads appsettings.json beside the executable, one section per config class.
    /// </summary>
    public class JsonConfigAdapter : IConfigAdapter
    {
        private readonly JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

        public T Load<T>(string section) => (settings[section] ?? throw new InvalidOperationException($"Section '{section}' missing in appsettings.json")).ToObject<T>();
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseJsonConfigAdapter(this IDependencyFactory dependencyFactory) => dependencyFactory.RegisterTypeAsSingleton<IConfigAdapter, JsonConfigAdapter>();
    }
}

namespace Braroro.Elvovia.TC.Libs.Mapping.AutoMapper
{
    /// <summary>
    /// A mapping profile; the subclass declares its maps in OnRegisterMappings.
    /// </summary>
    public abstract class MapperConfigBase : Profile, IMapperConfig
    {
        protected MapperConfigBase()
        {
            OnRegisterMappings();
        }

        protected abstract void OnRegisterMappings();
    }

    /// <summary>
    /// One AutoMapper configuration over every IMapperConfig registered by name.
    /// </summary>
    public class MapperResolver : IMapperResolver
    {
        private readonly IMapper mapper;

        public MapperResolver(IDependencyResolver resolver)
        {
            var configs = (resolver ?? throw new ArgumentNullException(nameof(resolver))).ResolveAll<IMapperConfig>();
            mapper = new MapperConfiguration(cfg => cfg.AddProfiles(configs.Cast<Profile>())).CreateMapper();
        }

        public T Map<T>(object source) => mapper.Map<T>(source);
    }

    public static class DataRowMappingExtensions
    {
        /// <summary>
        /// Writes each public property into a column of the same name.
        /// </summary>
        public static void MapToDataRow<T>(this IMappingExpression<T, DataRow> expression)
        {
            expression.ConvertUsing(source => ToDataRow(source));
        }

        /// <summary>
        /// Fills each public property from the column of the same name; DBNull gives the default.
        /// </summary>
        public static void MapFromDataRow<T>(this IMappingExpression<DataRow, T> expression, bool ignoreCase) where T : new()
        {
            expression.ConvertUsing(row => FromDataRow<T>(row, ignoreCase));
        }

        private static DataRow ToDataRow<T>(T source)
        {
            var table = new DataTable();
            var properties = typeof(T).GetProperties();
            foreach (var property in properties)
            {
                table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
            }

            var row = table.NewRow();
            foreach (var property in properties)
            {
                row[property.Name] = property.GetValue(source) ?? DBNull.Value;
            }

            return row;
        }

        private static T FromDataRow<T>(DataRow row, bool ignoreCase) where T : new()
        {
            var result = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                var column = row.Table.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName, property.Name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
                if (column != null && row[column] != DBNull.Value)
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(result, Convert.ChangeType(row[column], type));
                }
            }

            return result;
        }
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseAutoMapper(this IDependencyFactory dependencyFactory) => dependencyFactory.RegisterTypeAsSingleton<IMapperResolver, MapperResolver>();
    }
}

namespace Braroro.Elvovia.TC.Libs.Rest.Microsoft
{
    public class RestRequest : IRestRequest
    {
        public HttpRequestMessage Message { get; } = new HttpRequestMessage();

        public HttpMethod Method { get => Message.Method; set => Message.Method = value; }

        public void AddHeaderAccept(string mediaType) => Message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));

        public void AddStringContent(string content, string mediaType) => Message.Content = new StringContent(content, Encoding.UTF8, mediaType);
    }

    /// <summary>
    /// Sends requests to the configured base address with HttpClient.
    /// </summary>
    public class RestClient : IRestClient
    {
        private readonly HttpClient client;

        public RestClient(IRestClientConfig config)
        {
            config = config ?? throw new ArgumentNullException(nameof(config));
            client = new HttpClient { BaseAddress = new Uri(config.BaseAddress), Timeout = TimeSpan.FromSeconds(config.Timeout > 0 ? config.Timeout : 100) };
        }

        public IRestRequest CreateRequest() => new RestRequest();

        public HttpResponseMessage SendRequest(IRestRequest request) => client.SendAsync(((RestRequest)request).Message).Result;
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseMicrosoftRestClient(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.PubSub
{
    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UsePubSub(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}
