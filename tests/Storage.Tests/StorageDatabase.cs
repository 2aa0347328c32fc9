using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Npgsql;
using Oblatix.CyveTor.Shared;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.PostgreSql;
using Shared.Storage.PostgreSql.Timelines;

namespace CyveTor.Storage.Tests
{
    /// <summary>A fresh PostgreSQL database and the container that the storage providers register on it, as the server composes them.</summary>
    public sealed class StorageDatabase : IDisposable
    {
        private static readonly string AdminConnectionString = Environment.GetEnvironmentVariable("CYVETOR_TEST_POSTGRES");
        private readonly string _databaseName = $"cyvetor_storage_{Guid.NewGuid():N}";
        private IContainer _container;

        public StorageDatabase()
        {
            Execute(AdminConnectionString, $"create database {_databaseName}");
            ConnectionString = new NpgsqlConnectionStringBuilder(AdminConnectionString) { Database = _databaseName, Pooling = false }.ConnectionString;
        }

        public string ConnectionString { get; }

        public IContainer Container
        {
            get
            {
                if (_container == null)
                {
                    var builder = new ContainerBuilder();
                    builder.RegisterInstance<IGlobalAppSettingsSnapshot>(new Settings(new Dictionary<string, string>
                    {
                        ["document.database.connectionString"] = ConnectionString,
                        ["timeline.database.connectionString"] = ConnectionString
                    }));
                    new PostgreSqlDocumentDatabaseServiceProvider().RegisterServices(builder);
                    new PostgreSqlTimelineDatabaseServiceProvider().RegisterServices(builder);
                    _container = builder.Build();
                }
                return _container;
            }
        }

        public void UpdateAll()
        {
            Container.Resolve<DatabaseUpdateRunner>().UpdateAllAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Execute(string sql)
        {
            Execute(ConnectionString, sql);
        }

        public string[] QueryStrings(string sql)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    var values = new List<string>();
                    while (reader.Read())
                        values.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "null" : Convert.ToString(reader.GetValue(i)))));
                    return values.ToArray();
                }
            }
        }

        public void Dispose()
        {
            _container?.Dispose();
            Execute(AdminConnectionString, $"drop database if exists {_databaseName} with (force)");
        }

        private static void Execute(string connectionString, string sql)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        private class Settings : IGlobalAppSettingsSnapshot
        {
            private readonly Dictionary<string, string> _values;

            public Settings(Dictionary<string, string> values)
            {
                _values = values;
            }

            public string GetValue(string key)
            {
                return _values.TryGetValue(key, out var value) ? value : null;
            }
        }
    }
}
