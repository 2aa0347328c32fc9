using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    public interface IDatabaseQueryable
    {
        ISqlDatabase Database { get; }

        /// <summary>
        /// Returns the number of affected rows. UpdateAsync reads 0 as a timestamp mismatch or a
        /// missing document.
        /// </summary>
        Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        /// <summary>The result rows, a database null as null.</summary>
        Task<DbRow[]> ExecuteQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
    }
}
