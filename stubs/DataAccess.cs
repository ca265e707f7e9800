// Stands in for the maker's SQL Server client: runs the same plain SQL on a SQLite file, whose tables come from OmniaSchema.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Microsoft.Data.Sqlite;

namespace Braroro.Elvovia.TC.Libs.DataAccess
{
    public interface IDatabaseLink
    {
        CommandType CommandType { get; set; }
        string Database { get; set; }
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseDataAccess(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.DataAccess.SqlServerClient
{
    public interface ISqlServerLink
    {
        /// <summary>Runs a query; each parameter is bound by its name, such as "@Name".</summary>
        DataTable ExecuteQuery(string commandText, IDictionary<string, object> parameters = null);

        /// <summary>Runs a command and returns the number of rows it changed.</summary>
        int ExecuteNonQuery(string commandText, IDictionary<string, object> parameters = null);
    }

    public class SqlServerClientConfig
    {
        /// <summary>The SQLite connection string, such as "Data Source=omnia.db".</summary>
        public string ConnectionString { get; set; }
    }

    public class SqlServerLink : ISqlServerLink, DataAccess.IDatabaseLink
    {
        private static readonly object schemaLock = new object();
        private static bool schemaCreated;
        private readonly SqlServerClientConfig config;

        public SqlServerLink(SqlServerClientConfig config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public string Database { get; set; }

        public DataTable ExecuteQuery(string commandText, IDictionary<string, object> parameters = null)
        {
            using var connection = Open();
            using var reader = CreateCommand(connection, commandText, parameters).ExecuteReader();
            var table = new DataTable();
            table.Load(reader);
            return table;
        }

        public int ExecuteNonQuery(string commandText, IDictionary<string, object> parameters = null)
        {
            using var connection = Open();
            return CreateCommand(connection, commandText, parameters).ExecuteNonQuery();
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(config.ConnectionString);
            connection.Open();
            lock (schemaLock)
            {
                if (!schemaCreated)
                {
                    CreateCommand(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "OmniaSchema.sql")), null).ExecuteNonQuery();
                    schemaCreated = true;
                }
            }

            return connection;
        }

        private static SqliteCommand CreateCommand(SqliteConnection connection, string commandText, IDictionary<string, object> parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }

            return command;
        }
    }

    public static class DependencyFactoryExtensions
    {
        public static IDependencyFactory UseSqlServerClient(this IDependencyFactory dependencyFactory)
        {
            return dependencyFactory.RegisterConfig<SqlServerClientConfig, SqlServerClientConfig>()
                .RegisterType<ISqlServerLink, SqlServerLink>();
        }
    }
}
