using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using Xunit;

namespace CyveTor.Tests.Shared
{
    // A uniquely named database on the PostgreSQL server in CYVETOR_TEST_POSTGRES, dropped on Dispose.
    public class TestPostgreSqlDatabase : IDisposable
    {
        private static readonly string AdminConnectionString = Environment.GetEnvironmentVariable("CYVETOR_TEST_POSTGRES");

        public TestPostgreSqlDatabase()
        {
            Assert.False(string.IsNullOrEmpty(AdminConnectionString), "CYVETOR_TEST_POSTGRES is not set");
            Execute(AdminConnectionString, $"create database {Name}");
            ConnectionString = new NpgsqlConnectionStringBuilder(AdminConnectionString) { Database = Name, Pooling = false }.ConnectionString;
        }

        public string Name { get; } = $"cyvetor_test_{Guid.NewGuid():N}";

        public string ConnectionString { get; }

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

        public virtual void Dispose()
        {
            Execute(AdminConnectionString, $"drop database if exists {Name} with (force)");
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
    }
}
