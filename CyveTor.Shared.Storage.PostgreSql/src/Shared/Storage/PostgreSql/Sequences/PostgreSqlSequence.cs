/*
 * Keeps named integer counters in a `Sequence` table of Name/Value rows, and reads, sets, advances
 * and deletes them. Setting and advancing a counter first take a per-name lock from a static lock
 * service, waiting up to three seconds. They then run an update and fall back to an insert when no
 * row matched. With `immediateCommit` the statements run in a transaction the method opens and
 * commits itself; otherwise they run on the caller's queryable. Failures while setting or
 * advancing are rethrown as `InvalidOperationException` carrying the sequence name and value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;

namespace Shared.Storage.PostgreSql.Sequences
{
  public class PostgreSqlSequence : ISqlSequence
  {
    // ReSharper disable once InconsistentNaming
    private static readonly LockService _lockService = new LockService();

    /// <summary>
    /// Reads without the lock or a transaction, so it may see a value that another caller is about
    /// to change.
    /// </summary>
    public async Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
    {
      return (await queryable.ExecuteScalarAsync(
          "select Value From Sequence where Name = @Name",
          new[] { DbQueryParameter.Create("Name", name) },
          cancellationToken).ConfigureAwait(false)).AsNullableInt32();
    }

    public async Task SetCurrentValueAsync(IDatabaseQueryable queryable, string name, int value, bool immediateCommit, CancellationToken cancellationToken)
    {
      using (Profiler.Task($"PostgreSqlSequence.SetCurrentValue (immediateCommit: {immediateCommit})"))
      {
        try
        {
          using (await _lockService.LockSingleAsync(name, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false))
          {
            // When `immediateCommit` is false no transaction is opened, and the statements below
            // run on the caller's queryable, so the caller decides when they are committed.
            using (var transaction = immediateCommit ? await queryable.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false) : null)
            {
              var queryParameters = new[]
              {
                        DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", value)
                    };

              var queryableToUse = transaction ?? queryable;

              // Update first; zero affected rows means the name has no row yet, and only then is a
              // row inserted with the given value.
              if (await queryableToUse.ExecuteNonQueryAsync(
                  "update Sequence set Value = @Value where Name = @Name",
                  queryParameters,
                  cancellationToken).ConfigureAwait(false) == 0)
              {
                await queryableToUse.ExecuteNonQueryAsync(
                    "insert into Sequence(Name, Value) values(@Name, @Value)",
                    queryParameters,
                    cancellationToken).ConfigureAwait(false);
              }

              // Commits only the transaction opened above; with a caller-supplied queryable
              // nothing is committed here.
              transaction?.Commit();
            }
          }
        }
        catch (Exception ex)
        {
          // Any exception thrown inside the lock or the transaction, including cancellation, is
          // wrapped here.
          throw new InvalidOperationException($"Error updating sequence: {name}, {value}", ex);
        }
      }
    }

    /// <summary>
    /// Reserves a block of `incrementBy` consecutive values and returns the first one. Example:
    /// stored Value 10 and `incrementBy` 5 gives stored 15 and a result of 15 - 5 + 1 = 11, so the
    /// caller owns 11 through 15.
    /// </summary>
    public virtual async Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy, bool immediateCommit, CancellationToken cancellationToken)
    {
      using (Profiler.Task($"PostgreSqlSequence.GetNextValue (immediateCommit: {immediateCommit})"))
      {
        try
        {
          using (await _lockService.LockSingleAsync(name, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false))
          {
            using (var transaction = immediateCommit ? await queryable.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false) : null)
            {
              var queryableToUse = transaction ?? queryable;
              
              var updatedRows = await queryableToUse.ExecuteNonQueryAsync(
                  "update Sequence set Value = Value + @IncrementBy where Name = @Name",
                  new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("IncrementBy", incrementBy) },
                  cancellationToken).ConfigureAwait(false);
              // No row matched, so the sequence starts here: Value is stored as `incrementBy` and
              // the block is 1 through `incrementBy`. For example, `incrementBy` 5 stores 5 and
              // returns 1.
              if (updatedRows == 0)
              {
                await queryableToUse.ExecuteNonQueryAsync(
                    "insert into Sequence(Name, Value) values(@Name, @Value)",
                    new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", incrementBy) },
                    cancellationToken).ConfigureAwait(false);

                transaction?.Commit();

                return 1;
              }

              // Reads the incremented value back while still holding the lock and, when present,
              // the same transaction, so it sees this call's own update.
              var result = (await queryableToUse.ExecuteScalarAsync(
                  "select Value from Sequence where Name = @Name",
                  new[] { DbQueryParameter.Create("Name", name) },
                  cancellationToken).ConfigureAwait(false)).AsInt32();

              transaction?.Commit();

              return result - incrementBy + 1;
            }
          }
        }
        catch (Exception ex)
        {
          // Any failure in the update, insert or read-back is wrapped with the name and increment.
          throw new InvalidOperationException($"Error updating sequence: {name}, {incrementBy}", ex);
        }
      }
    }

    /// <summary>
    /// Returns true only when exactly one row was removed, so a missing name gives false.
    /// </summary>
    public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
    {
      return await queryable.ExecuteNonQueryAsync(
        "delete from Sequence where Name = @Name",
        new[] { DbQueryParameter.Create("Name", name) },
        cancellationToken).ConfigureAwait(false) == 1;
    }
  }
}
