using System;
using System.Threading;
using Autofac;
using Shared.Storage.DocumentDb;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.PostgreSql.DatabaseInitialization;
using Shared.Storage.PostgreSql.DatabaseRegistry;
using Xunit;

namespace CyveTor.Storage.Tests
{
    public class DatabaseUpdateTests
    {
        private const string RegistryRows = "select RegistryKey, Timestamp from Registry order by RegistryKey";

        [Fact]
        public void Updaters_CreateTheTablesOnAnEmptyDatabase_AndChangeNothingWhenRunAgain()
        {
            using (var db = new StorageDatabase())
            {
                db.UpdateAll();

                Assert.Equal(new[]
                {
                    "DatabaseVersion/Document/1.0.0.0", "DatabaseVersion/Document/1.0.1.0", "DatabaseVersion/Document/1.0.2.0",
                    "DatabaseVersion/Document/1.0.3.0", "DatabaseVersion/Document/1.0.4.0",
                    "DatabaseVersion/Sequence/1.0.0.0", "DatabaseVersion/Timeline/1.0.0.0"
                }, db.QueryStrings("select RegistryKey from Registry order by RegistryKey"));
                Assert.Equal(new[] { "id|character varying|450", "content|jsonb|null", "updatedutctime|character varying|50" },
                    db.QueryStrings("select column_name, data_type, character_maximum_length from information_schema.columns " +
                                    "where table_name = 'document' and column_name in ('id', 'content', 'updatedutctime') order by column_name <> 'id', column_name"));
                Assert.Equal(new[] { "documenttype", "id" }, db.QueryStrings(
                    "select a.attname from pg_index i join pg_attribute a on a.attrelid = i.indrelid and a.attnum = any(i.indkey) " +
                    "where i.indrelid = 'document'::regclass and i.indisprimary order by a.attname"));
                Assert.Equal(new[] { "name|value" }, db.QueryStrings(
                    "select string_agg(column_name, '|' order by column_name) from information_schema.columns where table_name = 'sequence'"));

                var registry = db.QueryStrings(RegistryRows);
                db.UpdateAll();
                Assert.Equal(registry, db.QueryStrings(RegistryRows));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task Update_From1_0_0_0_KeepsTheDocuments_AndLetsIdsRepeatAcrossTypes()
        {
            using (var db = new StorageDatabase())
            {
                db.Execute(RegistryScript + DocumentScript_1_0_0_0 +
                           "insert into Registry values ('DatabaseVersion/Document/1.0.0.0', null, 't', null);" +
                           "insert into Document values ('1', 'Windows/CORP\\alice', null, null, 't1', '{\"name\":\"Alice\"}', 'User');");
                db.UpdateAll();

                var documents = db.Container.Resolve<DocumentDatabase>();
                var user = await documents.GetAsync("User", "1", CancellationToken.None);
                Assert.Equal(("Windows/CORP\\alice", "t1", "{\"name\": \"Alice\"}"), (user.Key, user.Timestamp, user.Content));
                Assert.True(await documents.CreateAsync(new Document { DocumentType = "Team", Id = "1", Content = "{}" }, CancellationToken.None));
                Assert.True(await documents.CreateAsync(new Document { DocumentType = "Team", Id = Guid.NewGuid().ToString(), Content = "{}" }, CancellationToken.None));
            }
        }

        [Fact]
        public void FailingStep_RollsBackTheWholeUpdate()
        {
            using (var db = new StorageDatabase())
            {
                var updater = new SqlDatabaseUpdater("Test",
                    db.Container.Resolve<PostgreSqlDatabaseUpdateProviderFactory>().Create(db.ConnectionString),
                    db.Container.Resolve<PostgreSqlDatabaseRegistryTableProvider>(),
                    new ISqlDatabaseVersionUpdater[]
                    {
                        new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), "create table T (A int)"),
                        new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 1, 0), "alter table T add B int", "this is not sql")
                    });

                var error = Assert.Throws<InvalidOperationException>(() => updater.UpdateAsync(CancellationToken.None).GetAwaiter().GetResult());

                Assert.Contains("Error updating database Test", error.Message);
                Assert.Empty(db.QueryStrings("select table_name from information_schema.tables where table_name in ('t', 'registry')"));
            }
        }

        private const string RegistryScript =
            "create table Registry (RegistryKey varchar(450) primary key, Value text null, Timestamp varchar(500) not null, UpdatedUtcTime varchar(50) null);";

        private const string DocumentScript_1_0_0_0 =
            "create table Document (Id varchar(32) not null, Key varchar(450) not null, IndexValue varchar(450), Owner varchar(50), " +
            "Timestamp varchar(500) not null, Content json not null, DocumentType varchar(20) not null, primary key (Id));" +
            "create unique index Document_DocumentType_Key ON Document (DocumentType, Key);";
    }
}
