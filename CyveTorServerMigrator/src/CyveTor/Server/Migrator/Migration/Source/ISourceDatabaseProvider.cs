/*
 * Supplies a connection to the source database.
 */
using System.Data;

namespace CyveTor.Server.Migrator.Migration.Source
{
    public interface ISourceDatabaseProvider
    {
        IDbConnection OpenConnection();
    }
}
