using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;
using Shared.Storage.PostgreSql;
using Shared.Storage.PostgreSql.Sequences;
using Shared.Storage.PostgreSql.Timelines;
using Xunit;

namespace CyveTor.Storage.Tests
{
    public sealed class DocumentTests : IDisposable
    {
        private readonly StorageDatabase _db = new StorageDatabase();
        private readonly DocumentDatabase _documents;

        public DocumentTests()
        {
            _db.UpdateAll();
            _documents = _db.Container.Resolve<DocumentDatabase>();
        }

        public void Dispose()
        {
            _db.Dispose();
        }

        [Theory]
        [InlineData("ids", "2")]
        [InlineData("keys", "2")]
        [InlineData("indexes", "1,3")]
        [InlineData("owners", "2,3")]
        [InlineData("none", "")]
        public async Task Query_FindsDocumentsOfTheTypeByEachFilter(string filter, string expectedIds)
        {
            await CreateAsync("Team", "1", "k1", "a", "7");
            await CreateAsync("Team", "2", "k2", "b", "8");
            await CreateAsync("Team", "3", "k3", "a", "8");
            await CreateAsync("Other", "4", "k2", "a", "8");
            var query = new DocumentQuery("Team");
            switch (filter)
            {
                case "ids": query.Ids = new[] { "2", "9" }; break;
                case "keys": query.Keys = new[] { "k2" }; break;
                case "indexes": query.Indexes = new[] { "a" }; break;
                case "owners": query.Owners = new[] { "8" }; break;
                case "none": query.Ids = new string[0]; break;
            }

            var found = await _documents.QueryAsync(query, CancellationToken.None);

            Assert.Equal(expectedIds, string.Join(",", found.Select(d => d.Id).OrderBy(id => id)));
            Assert.Equal(found.Length, await _documents.CountAsync(query, CancellationToken.None));
        }

        [Fact]
        public async Task Create_Update_Delete_RefuseDuplicatesAndStaleTimestamps()
        {
            var created = await CreateAsync("User", "1", "Windows/CORP\\alice", null, null);
            var stale = created.Timestamp;
            Assert.False(await _documents.CreateAsync(new Document { DocumentType = "User", Id = "1", Content = "{}" }, CancellationToken.None));
            Assert.False(await _documents.CreateAsync(new Document { DocumentType = "User", Id = "2", Key = "Windows/CORP\\alice", Content = "{}" }, CancellationToken.None));

            created.Content = "{\"name\":\"Alice Smith\"}";
            Assert.True(await _documents.UpdateAsync(created, CancellationToken.None));
            Assert.NotEqual(stale, created.Timestamp);
            var read = await _documents.GetAsync("User", "1", CancellationToken.None);
            Assert.Equal(("{\"name\": \"Alice Smith\"}", created.Timestamp, "Windows/CORP\\alice"), (read.Content, read.Timestamp, read.Key));
            Assert.True(DateTime.UtcNow - read.UpdatedUtcTime.Value < TimeSpan.FromMinutes(1));

            read.Timestamp = stale;
            read.Content = "{\"name\":\"Lost\"}";
            Assert.False(await _documents.UpdateAsync(read, CancellationToken.None));
            Assert.Equal("{\"name\": \"Alice Smith\"}", (await _documents.GetAsync("User", "1", CancellationToken.None)).Content);

            Assert.Equal(1, await _documents.DeleteAsync(new DocumentQuery("User") { Ids = new[] { "1" } }, CancellationToken.None));
            Assert.Null(await _documents.GetAsync("User", "1", CancellationToken.None));
        }

        [Fact]
        public async Task Sequences_GiveIncreasingValues()
        {
            Assert.Equal(new[] { 1, 2, 3 }, new[]
            {
                await _documents.GetNextIdAsync("Team", CancellationToken.None),
                await _documents.GetNextIdAsync("Team", CancellationToken.None),
                await _documents.GetNextIdAsync("Team", CancellationToken.None)
            });

            var sequence = _db.Container.Resolve<PostgreSqlSequence>();
            var database = _db.Container.Resolve<PostgreSqlDatabaseProvider>().GetNonConnectionPooledDatabase(_db.ConnectionString);
            using (var connection = await database.OpenConnectionAsync(CancellationToken.None))
            {
                Assert.Equal(4, await sequence.GetNextValueAsync(connection, "Document/Team/Id", 10, true, CancellationToken.None));
                Assert.Equal(14, await sequence.GetNextValueAsync(connection, "Document/Team/Id", 1, true, CancellationToken.None));
            }
        }

        [Fact]
        public async Task InsertRows_OfMoreThanOneRow_CopiesTextNullsAndBytes()
        {
            var timelines = _db.Container.Resolve<PostgreSqlTimelineDatabaseProvider>();
            var database = _db.Container.Resolve<PostgreSqlDatabaseProvider>().GetNonConnectionPooledDatabase(_db.ConnectionString);
            var documentTable = DbTable.Create("Document", new[] { "DocumentType", "Id", "Key", "IndexValue", "Owner", "Timestamp", "Content" }
                .Select(DbColumn.Create<string>).ToArray());
            var bytes = new byte[] { 0, 9, 10, 92, 255 };
            using (var transaction = await database.StartTransactionAsync(CancellationToken.None))
            {
                await transaction.ExecuteNonQueryAsync(timelines.CreateChangeLogContentTableSql("k"), null, CancellationToken.None);
                await transaction.InsertRowsAsync(documentTable, new[]
                {
                    new DbRow("Note", "1", "tab\there", null, "line\nbreak", "t", "{\"text\":\"back\\\\slash\"}"),
                    new DbRow("Note", "2", "k2", "i", null, "t", "{}")
                }, CancellationToken.None);
                await transaction.InsertRowsAsync(timelines.ContentTable("k"), new[] { new DbRow(1, bytes), new DbRow(2, new byte[0]) }, CancellationToken.None);
                transaction.Commit();
            }

            var note = await _documents.GetAsync("Note", "1", CancellationToken.None);
            Assert.Equal(("tab\there", null, "line\nbreak", "{\"text\": \"back\\\\slash\"}"), (note.Key, note.IndexValue, note.Owner, note.Content));
            Assert.Equal(2, await _documents.CountAsync(new DocumentQuery("Note"), CancellationToken.None));
            Assert.Equal(new[] { "1|00090a5cff", "2|" }, _db.QueryStrings("select ContentId, encode(Content, 'hex') from Cl_Co_k order by ContentId"));
        }

        private async Task<Document> CreateAsync(string type, string id, string key, string index, string owner)
        {
            var document = new Document { DocumentType = type, Id = id, Key = key, IndexValue = index, Owner = owner, Content = "{}" };
            Assert.True(await _documents.CreateAsync(document, CancellationToken.None));
            return document;
        }
    }
}
