using System.Collections.Generic;
using System.Threading;
using Autofac;
using CyveTor.Tests.Shared;
using Oblatix.CyveTor.Shared;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.PostgreSql;
using Shared.Storage.PostgreSql.Timelines;

namespace CyveTor.Storage.Tests
{
    /// <summary>A fresh PostgreSQL database and the container that the storage providers register on it, as the server composes them.</summary>
    public sealed class StorageDatabase : TestPostgreSqlDatabase
    {
        private IContainer _container;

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

        public override void Dispose()
        {
            _container?.Dispose();
            base.Dispose();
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
