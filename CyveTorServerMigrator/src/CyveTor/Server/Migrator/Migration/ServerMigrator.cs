/*
 * Copies a legacy server database into an empty target database, with all writes going through one
 * transaction on the target. Execute first checks the source version and that the target is empty.
 * MigrateDatabase then runs a fixed chain of steps: settings documents, work free dates, users,
 * timesheets, teams, role members, folders, and finally timelines. Where source ids are carried
 * over, each step seeds a named target sequence with the highest id it wrote. Timelines are
 * validated, then each one's change history is converted into canonical changes with fresh change
 * ids and written into per-timeline tables named by a random key. abortOnError decides whether a
 * timeline problem rolls everything back or is logged, giving CompletedWithErrors.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using CyveTor.Server.Migrator.Infrastructure;
using CyveTor.Server.Migrator.Infrastructure.ConsoleLogging;
using CyveTor.Server.Migrator.Infrastructure.Settings;
using CyveTor.Server.Migrator.Migration.Source;
using CyveTor.Server.Migrator.Migration.Source.Dto;
using CyveTor.Server.Migrator.Migration.Target;
using CyveTor.Server.Migrator.Migration.Target.Tables;

namespace CyveTor.Server.Migrator.Migration
{
	public class ServerMigrator
	{
		private readonly SourceDatabase _source;
		private readonly TargetDatabase _target;
		/// <summary>
		/// Shared by every CreateChangeLogKey call on this instance to produce the random
		/// per-timeline change log keys.
		/// </summary>
		private readonly RNGCryptoServiceProvider _randomKeyGenerator = new RNGCryptoServiceProvider();
		/// <summary>
		/// Only the "source" and "target" sub-settings are passed on; no connection is opened until
		/// MigrateDatabase runs.
		/// </summary>
		public ServerMigrator(DynamicSettings settings)
		{
			_source = new SourceDatabase(settings.Get<DynamicSettings>("source"));
			_target = new TargetDatabase(settings.Get<DynamicSettings>("target"));
		}

		/// <summary>
		/// Both checks run before anything is written, in this order, so a failed check returns
		/// Failed without touching the target.
		/// </summary>
		public MigratorResult Execute(bool abortOnError)
		{
			if (!_source.CheckSourceDatabaseVersion())
			{
				return MigratorResult.Failed;
			}

			if (!_target.CheckTargetDatabaseEmpty())
			{
				return MigratorResult.Failed;
			}

			return MigrateDatabase(abortOnError);
		}

		private MigratorResult MigrateDatabase(bool abortOnError)
		{
			var result = MigratorResult.Success;

			// The connection and transaction stay open for the whole run; every step receives the
			// same transaction, and Commit is reached only after all steps, including timelines,
			// have returned.
			using (var connection = _target.OpenConnection())
			{
				ConsoleWriter.Info("Starting transaction... ", ConsoleLineEnding.Continue);
				using (var transaction = _target.BeginTransaction(connection))
				{
					ConsoleWriter.Info("started.", ConsoleLineEnding.End);

					try
					{
						// Any exception from these steps or from Commit jumps to the catch below,
						// which rolls back. Only a false result from MigrateTimelines is handled
						// here without an exception.
						CreateDatabase(transaction);
						MigrateServerSettings(transaction);
						MigrateTagCombinationListSourceSettings(transaction);
						MigrateTagCombinationList(transaction);
						MigrateWorkFreeDates(transaction);
						MigrateUsers(transaction);
						MigrateUserSettings(transaction);
						MigrateTeams(transaction);
						MigrateServerRoleMembers(transaction);
						MigrateServerFolders(transaction);
						if (!MigrateTimelines(transaction, abortOnError))
						{
							// With abortOnError the whole transaction is rolled back and nothing
							// is committed. Without it the run still commits, and the result is
							// downgraded to CompletedWithErrors.
							if (abortOnError)
							{
								ConsoleWriter.Info("Rolling back transaction... ", ConsoleLineEnding.Continue);
								transaction.Rollback();
								ConsoleWriter.Info("rolled back.", ConsoleLineEnding.End);
								return MigratorResult.Failed;
							}

							result = MigratorResult.CompletedWithErrors;
						}

						ConsoleWriter.Info("Commiting transaction... ", ConsoleLineEnding.Continue);
						transaction.Commit();
						ConsoleWriter.Info("commited.", ConsoleLineEnding.End);
					}
					catch (Exception e)
					{
						ConsoleWriter.Error(e.ToString(), false);
						ConsoleWriter.Info("Rolling back transaction... ", ConsoleLineEnding.Continue);
						transaction.Rollback();
						ConsoleWriter.Info("rolled back.", ConsoleLineEnding.End);
						return MigratorResult.Failed;
					}
				}
			}

			return result;
		}

		private void CreateDatabase(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Creating database... ", ConsoleLineEnding.Continue);
			_target.CreateDatabase(transaction);
			ConsoleWriter.Info("[Created]", ConsoleLineEnding.End);
		}

		private void MigrateServerSettings(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Reading server settings from source... ", ConsoleLineEnding.Continue);
			var document = _source.GetServerSettings();
			// A null or empty settings document is treated as absent, not as an error; the step
			// just skips the write.
			if (string.IsNullOrEmpty(document))
			{
				ConsoleWriter.Info("[Not found]", ConsoleLineEnding.End);
				return;
			}
			ConsoleWriter.Info("[Found]", ConsoleLineEnding.End);

			ConsoleWriter.Info("Adding server settings to target... ", ConsoleLineEnding.Continue);
			_target.AddServerSettings(transaction, document);
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);
		}

		private void MigrateTagCombinationListSourceSettings(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Reading tag combination list source settings from source... ", ConsoleLineEnding.Continue);
			var document = _source.GetTagCombinationListSourceSettings();
			if (string.IsNullOrEmpty(document))
			{
				ConsoleWriter.Info("[Not found]", ConsoleLineEnding.End);
				return;
			}
			ConsoleWriter.Info("[Found]", ConsoleLineEnding.End);

			ConsoleWriter.Info("Adding tag combination list source settings to target... ", ConsoleLineEnding.Continue);
			_target.AddTagCombinationListSourceSettings(transaction, document);
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);
		}

		private void MigrateTagCombinationList(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Reading tag combination list from source... ", ConsoleLineEnding.Continue);
			var document = _source.GetTagCombinationList();
			if (string.IsNullOrEmpty(document))
			{
				ConsoleWriter.Info("[Not found]", ConsoleLineEnding.End);
				return;
			}

			ConsoleWriter.Info("[Found]", ConsoleLineEnding.End);
			ConsoleWriter.Info("Adding tag combination list to target... ", ConsoleLineEnding.Continue);
			_target.AddTagCombinationList(transaction, document);
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);
		}

		private void MigrateWorkFreeDates(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Reading work free dates from source... ", ConsoleLineEnding.Continue);
			var dates = _source.GetWorkFreeDates();
			ConsoleWriter.Info($"[{dates.Length} work free dates found]", ConsoleLineEnding.End);

			// Each collection step skips its target write when the source returned nothing, so
			// empty sources add no rows and no sequence.
			if (dates.Any())
			{
				ConsoleWriter.Info("Adding work free dates to target... ", ConsoleLineEnding.Continue);
				_target.AddWorkFreeDates(transaction, dates);
				ConsoleWriter.Info($"[{dates.Length} work free dates added]", ConsoleLineEnding.End);
			}
		}

		private void MigrateUsers(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Reading users from source... ", ConsoleLineEnding.Continue);
			var users = _source.GetUsers();
			ConsoleWriter.Info($"[{users.Length} users found]", ConsoleLineEnding.End);

			if (users.Any())
			{
				ConsoleWriter.Info("Adding users to target... ", ConsoleLineEnding.Continue);
				_target.AddUsers(transaction, users);
				// Seeds the user id sequence with the highest migrated UserId, so that ids issued
				// later continue after it; for ids 3, 7 and 12 the seed is 12. The Any guard also
				// keeps Max from throwing on an empty array.
				_target.AddSequence(transaction, "Document/User/Id", users.Max(u => u.UserId));
				ConsoleWriter.Info($"[{users.Length} users added]", ConsoleLineEnding.End);
			}
		}

		private void MigrateUserSettings(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Reading users settings from source... ", ConsoleLineEnding.Continue);
			var users = _source.GetUserSettings();
			ConsoleWriter.Info($"[{users.Length} users settings found with {users.Sum(s => s.Timesheets.Length)} timesheets]", ConsoleLineEnding.End);

			// Only timesheets are written from the user settings. Settings that hold no timesheets
			// add nothing, even when settings rows exist.
			if (users.Sum(s => s.Timesheets.Length) > 0)
			{
				ConsoleWriter.Info("Adding timesheets to target... ", ConsoleLineEnding.Continue);
				// AddTimesheets returns the highest timesheet id it wrote, and that value seeds
				// the timesheet sequence.
				var maxTimesheetId = _target.AddTimesheets(transaction, users);
				_target.AddSequence(transaction, "Document/Timesheet/Id", maxTimesheetId);
				ConsoleWriter.Info($"[{users.Sum(s => s.Timesheets.Length)} timesheets added]", ConsoleLineEnding.End);
			}
		}

		private void MigrateServerRoleMembers(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Reading server role members from source... ", ConsoleLineEnding.Continue);
			var members = _source.GetServerRoleMembers();
			ConsoleWriter.Info($"[{members.Length} server role members found]", ConsoleLineEnding.End);

			if (members.Any())
			{
				ConsoleWriter.Info("Adding server role members to target... ", ConsoleLineEnding.Continue);
				_target.AddServerRoleMembers(transaction, members);
				ConsoleWriter.Info($"[{members.Length} server role members added]", ConsoleLineEnding.End);
			}
		}

		private void MigrateTeams(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Reading teams from source... ", ConsoleLineEnding.Continue);
			var teams = _source.GetTeams();
			// Members are always read for the log line, but they are written only together with
			// teams, inside the teams guard.
			var teamMembers = _source.GetTeamMembers();
			ConsoleWriter.Info($"[{teams.Length} teams found with {teamMembers.Length} members]", ConsoleLineEnding.End);

			if (teams.Any())
			{
				ConsoleWriter.Info("Adding teams to target... ", ConsoleLineEnding.Continue);
				_target.AddTeams(transaction, teams, teamMembers);
				_target.AddSequence(transaction, "Document/Team/Id",
					teams.Max(t => t.TeamId));
				ConsoleWriter.Info($"[{teams.Length} teams added]", ConsoleLineEnding.End);
			}
		}

		private void MigrateServerFolders(System.Data.IDbTransaction transaction)
		{
			ConsoleWriter.Info("Reading server folders from source... ", ConsoleLineEnding.Continue);
			var folders = _source.GetServerFolders();
			var groups = _source.GetServerFolderGroups();
			ConsoleWriter.Info($"[{folders.Length} server folders found with {groups.Length} groups]",
				ConsoleLineEnding.End);

			// Source server folders are written as categories, and their highest ServerFolderId
			// seeds the category sequence. Groups are written on their own guard, independent of
			// whether any folders exist.
			if (folders.Any())
			{
				ConsoleWriter.Info("Adding categories to target... ", ConsoleLineEnding.Continue);
				_target.AddCategories(transaction, folders);
				_target.AddSequence(transaction, "Document/Category/Id",
					folders.Max(sf => sf.ServerFolderId));
				ConsoleWriter.Info($"[{folders.Length} categories added]", ConsoleLineEnding.End);
			}

			if (groups.Any())
			{
				ConsoleWriter.Info("Adding category groups to target... ", ConsoleLineEnding.Continue);
				_target.AddCategoryGroups(transaction, groups);
				ConsoleWriter.Info($"[{groups.Length} category groups added]", ConsoleLineEnding.End);
			}
		}

		/// <summary>
		/// Returns false if any check or timeline failed. With abortOnError it returns at the first
		/// failure, and its caller rolls back; otherwise it keeps going and reports the failure at
		/// the end.
		/// </summary>
		private bool MigrateTimelines(System.Data.IDbTransaction transaction, bool abortOnError)
		{
			var result = true;

			ConsoleWriter.Info("Reading timelines from source... ", ConsoleLineEnding.Continue);
			// Newest update first. This order decides which timeline keeps a shared key, because
			// MigrateTimeline regenerates any key already used by a timeline migrated earlier in
			// this loop.
			var timelines = _source
				.GetTimelines()
				.OrderByDescending(t => t.UpdatedUtcTime)
				.ToArray();
			ConsoleWriter.Info($"[{timelines.Length} timelines found]", ConsoleLineEnding.End);

			if (timelines.Any())
			{
				var users = _source.GetUsers();
				// The four checks only look at timelines not marked deleted. Without abortOnError
				// each failed check is only recorded, and every timeline is still written
				// afterwards.
				var timelinesToMigrate = timelines
					.Where(t => t.GetTimelineDeletedReason() == null)
					.ToArray();

				if (!timelinesToMigrate.CheckDuplicateTimelines(users))
				{
					if (abortOnError)
					{
						return false;
					}
					result = false;
				}

				if (!timelinesToMigrate.CheckTimelinesWithoutKey(users))
				{
					if (abortOnError)
					{
						return false;
					}
					result = false;
				}

				if (!timelinesToMigrate.CheckTimelineSchemas(users))
				{
					if (abortOnError)
					{
						return false;
					}
					result = false;
				}

				if (!timelinesToMigrate.CheckClientVersion(users))
				{
					if (abortOnError)
					{
						return false;
					}
					result = false;
				}

				ConsoleWriter.Info("Writing timelines to target... ", ConsoleLineEnding.End);
				// Case-insensitive, so an environment id that differs only in letter case is added
				// once per run, shared across all timelines.
				var createdEnvironmentIds = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// timelineHistoryId counts non-deleted timelines that reached MigrateTimeline.
				// sequence counts all timelines, deleted ones included, so the progress shows
				// [n/total] over the full list.
				var timelineHistoryId = 0;
				var sequence = 0;
				var migratedTimelines = new System.Collections.Generic.List<SourceTimelineDto>();
				foreach (var timeline in timelines)
				{
					try
					{
						sequence++;

						var deletedReason = timeline.GetTimelineDeletedReason();
						if (deletedReason != null)
						{
							ConsoleWriter.Warning($"Timeline '{timeline.TimelineKey}' is marked as deleted ({deletedReason}). It will not be added.", ConsoleLineEnding.End);
							continue;
						}

						// Incremented before the attempt, so a timeline that fails still uses up a
						// history id. With 10 timelines, 2 deleted and 1 failing, the sequence
						// seed below is 8.
						timelineHistoryId++;
						if (!MigrateTimeline(transaction, sequence, timelines.Length, timeline, createdEnvironmentIds, timelineHistoryId, migratedTimelines, users))
						{
							if (abortOnError)
							{
								return false;
							}
							result = false;
						}
					}
					catch (Exception e) when (!abortOnError)
					{
						ConsoleWriter.Error(e.ToString(), false);
						result = false;
					}
				}

				if (timelineHistoryId > 0)
				{
					_target.AddSequence(transaction, "Document/TimelineHistory/Id", timelineHistoryId);
				}

				ConsoleWriter.Info($"{timelineHistoryId} timelines added.", ConsoleLineEnding.End);
			}

			return result;
		}

		/// <summary>
		/// Returns false on an invalid type, on a last change id that does not match, or when a
		/// table creation reports an error. It throws for other failures, which the caller handles
		/// according to abortOnError.
		/// </summary>
		private bool MigrateTimeline(System.Data.IDbTransaction transaction, int sequence, int count,
			SourceTimelineDto timeline, System.Collections.Generic.HashSet<string> createdEnvironmentIds, int timelineHistoryId,
			System.Collections.Generic.List<SourceTimelineDto> migratedTimelines, SourceUserDto[] users)
		{
			ConsoleWriter.Info($"Migrating timeline [{sequence}/{count}]", ConsoleLineEnding.End);
			ConsoleWriter.Info($"  {timeline.GetTimelineText(users)}", ConsoleLineEnding.End);

			if (!timeline.IsTimelineTypeValid())
			{
				ConsoleWriter.Error("Invalid timeline type", false);
				return false;
			}

			// A null key, or one already taken by an earlier migrated timeline, is replaced on the
			// DTO itself. Every later Add call in this method therefore writes the new GUID key.
			if (timeline.TimelineKey == null || migratedTimelines.Any(t => t.TimelineKey == timeline.TimelineKey))
			{
				timeline.TimelineKey = Guid.NewGuid().ToString();
				ConsoleWriter.Info($"  Timeline key generated: {timeline.TimelineKey}", ConsoleLineEnding.End);
			}

			ConsoleWriter.Info($"  Reading changes from source... ", ConsoleLineEnding.Continue);
			var changeCount = _source.GetChangeCount(timeline.TimelineId);
			ConsoleWriter.Info($"[{changeCount} changes]... ", ConsoleLineEnding.PreferContinue);
			var changes = new System.Collections.Generic.List<SourceChangeDto>();
			var percentage = 0;
			ConsoleWriter.Info("0% ", ConsoleLineEnding.PreferContinue);
			foreach (var change in _source.GetChanges(timeline.TimelineId))
			{
				changes.Add(change);
				var previousPercentage = percentage;
				// Integer progress printed once per ten-percent band crossed. With 250 changes,
				// the 25th change gives 10 and prints "10% ", and the 50th prints "20% ".
				percentage = changes.Count * 100 / changeCount;
				if (previousPercentage / 10 != percentage / 10)
				{
					ConsoleWriter.Info($"{(percentage / 10) * 10}% ", ConsoleLineEnding.PreferContinue);
				}
			}
			// The last change read must equal the timeline's CurrentChangeId. A mismatch means
			// changes were added to the source after the timeline row was read, so this timeline
			// is rejected.
			if (changes.Last().ChangeId != timeline.CurrentChangeId)
			{
				ConsoleWriter.Error("Invalid last timeline changeId. Server received new timeline data during migration.", false);
				return false;
			}
			ConsoleWriter.Info("[Completed]", ConsoleLineEnding.End);

			// Each timeline gets a new id, and a new random change log key that names its change
			// log tables and its content id sequence.
			var timelineId = Guid.NewGuid().ToString();
			var changeLogKey = CreateChangeLogKey();

			ConsoleWriter.Info("  Adding timeline document to target... ", ConsoleLineEnding.Continue);
			_target.AddTimeline(transaction, timeline, timelineId, changeLogKey);
			migratedTimelines.Add(timeline);
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);

			ConsoleWriter.Info("  Adding legacy timeline document to target... ", ConsoleLineEnding.Continue);
			_target.AddLegacyTimeline(transaction, timeline, timelineId);
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);

			ConsoleWriter.Info("  Adding device update state document to target... ", ConsoleLineEnding.Continue);
			_target.AddDeviceUpdateState(transaction, timeline);
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);

			// The environment comes from the legacy client environment string. Only the first
			// timeline that maps to a given EnvironmentId writes its environment document.
			var systemEnvironment = SystemEnvironment.CreateFromLegacy(timeline.ClientEnvironment);
			if (!createdEnvironmentIds.Contains(systemEnvironment.EnvironmentId))
			{
				ConsoleWriter.Info("  Adding timeline environment document " +
					$"({systemEnvironment.EnvironmentId}, {systemEnvironment.DeviceName})  to target... ", ConsoleLineEnding.Continue);
				_target.AddTimelineEnvironment(transaction, timeline);
				createdEnvironmentIds.Add(systemEnvironment.EnvironmentId);
				ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);
			}

			ConsoleWriter.Info("  Adding last update document to target... ", ConsoleLineEnding.Continue);
			_target.AddTimelineLastUpdate(transaction, timeline);
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);

			ConsoleWriter.Info("  Adding timeline history entry document to target... ", ConsoleLineEnding.Continue);
			_target.AddTimelineHistoryEntry(transaction, timeline, timelineId, timelineHistoryId);
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);

			ConsoleWriter.Info("  Creating change log change log table on target... ", ConsoleLineEnding.Continue);
			// Each Create call returns an error message, or null on success. A message stops this
			// timeline before any changes are written.
			var changeLogChangeTableError = _target.CreateChangeLogChangeTable(transaction, changeLogKey);
			if (changeLogChangeTableError != null)
			{
				ConsoleWriter.Error(changeLogChangeTableError, false);
				return false;
			}
			ConsoleWriter.Info("[Created]", ConsoleLineEnding.End);

			ConsoleWriter.Info("  Creating change log content log table on target... ", ConsoleLineEnding.Continue);
			var changeLogContentTableError = _target.CreateChangeLogContentTable(transaction, changeLogKey);
			if (changeLogContentTableError != null)
			{
				ConsoleWriter.Error(changeLogContentTableError, false);
				return false;
			}
			ConsoleWriter.Info("[Created]", ConsoleLineEnding.End);

			ConsoleWriter.Info("  Creating entity source map table on target... ", ConsoleLineEnding.Continue);
			var entitySourceMapTableError = _target.CreateEntitySourceMapTable(transaction, changeLogKey);
			if (entitySourceMapTableError != null)
			{
				ConsoleWriter.Error(entitySourceMapTableError, false);
				return false;
			}
			ConsoleWriter.Info("[Created]", ConsoleLineEnding.End);

			ConsoleWriter.Info("  Adding change log changes to target ... ", ConsoleLineEnding.Continue);
			// Change ids start from a fresh RandomSequence. CreateChange advances it only for
			// changes it actually produced, so the kept changes get consecutive ids from this
			// seed.
			var nextChangeId = RandomSequence.CreateNew();
			var entityCount = 0;
			var lastChangeByEntityId = new System.Collections.Generic.Dictionary<int, Change>();
			// Conversion runs eagerly and in source order, because each CreateChange reads
			// lastChangeByEntityId as left by the earlier changes. Each canonical change is paired
			// with its source row, and sources that produce no change are dropped.
			var canonicalChanges = changes
				.Select(c => Tuple.Create(CreateChange(c, lastChangeByEntityId, ref nextChangeId), c))
				.Where(c => c.Item1 != null)
				.ToArray();
			ConsoleWriter.Info($"[{canonicalChanges.Length} changes]... ", ConsoleLineEnding.PreferContinue);

			if (canonicalChanges.Any())
			{
				var writtenPercentage = 0;
				var writtenChanges = 0;
				ConsoleWriter.Info("0% ", ConsoleLineEnding.PreferContinue);
				// Written in batches of ChangeLogContentSize. entityCount is passed by ref so
				// AddChanges can raise it across batches, and a positive final count seeds this
				// timeline's content id sequence.
				foreach (var changeBatch in canonicalChanges.Batch(TargetDatabase.ChangeLogContentSize))
				{
					_target.AddChanges(transaction, changeLogKey, changeBatch, ref entityCount);
					writtenChanges += changeBatch.Length;
					var previousPercentage = writtenPercentage;
					writtenPercentage = writtenChanges * 100 / canonicalChanges.Length;
					if (previousPercentage / 10 != writtenPercentage / 10)
					{
						ConsoleWriter.Info($"{(writtenPercentage / 10) * 10}% ", ConsoleLineEnding.PreferContinue);
					}
				}

				if (entityCount > 0)
				{
					_target.AddSequence(transaction, $"Timeline/Content/{changeLogKey}/Id", entityCount);
				}
			}
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);

			ConsoleWriter.Info("  Adding entity source map entries to target ... ", ConsoleLineEnding.Continue);
			// Builds one entry per pair of entity type and source id, keeping the change with the
			// highest sequence. Three changes to the same source entity therefore yield one entry
			// pointing at the latest change.
			var sourceMapEntries = canonicalChanges
				.GroupBy(t => Tuple.Create(t.Item1.EntityType, t.Item2.EntitySourceId))
				.ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.Item1.ChangeId.Sequence).First().Item1);
			ConsoleWriter.Info($"[{sourceMapEntries.Count} entries] ", ConsoleLineEnding.PreferContinue);
			if (sourceMapEntries.Any())
			{
				var writtenPercentage = 0;
				var writtenEntries = 0;
				ConsoleWriter.Info("0% ", ConsoleLineEnding.PreferContinue);
				// Same ten-percent progress scheme as the change batches, here in batches of 500
				// entries.
				foreach (var entryBatch in sourceMapEntries.Batch(500))
				{
					_target.AddEntitySourceMapEntries(transaction, changeLogKey, entryBatch);
					writtenEntries += entryBatch.Length;
					var previousPercentage = writtenPercentage;
					writtenPercentage = writtenEntries * 100 / sourceMapEntries.Count;
					if (previousPercentage / 10 != writtenPercentage / 10)
					{
						ConsoleWriter.Info($"{(writtenPercentage / 10) * 10}% ", ConsoleLineEnding.PreferContinue);
					}
				}
			}
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);

			ConsoleWriter.Info("  Adding change log document... ", ConsoleLineEnding.Continue);
			// With no canonical changes, the first and last change ids are null and the highest
			// entity id is 0. Otherwise they come from the first and last converted changes in
			// source order.
			_target.AddChangeLog(transaction, timeline, 
				changeLogKey, 
				canonicalChanges.FirstOrDefault()?.Item1.ChangeId,
				canonicalChanges.LastOrDefault()?.Item1.ChangeId,
				canonicalChanges.Any() ? canonicalChanges.Max(c => c.Item1.EntityId) : 0);
			ConsoleWriter.Info("[Added]", ConsoleLineEnding.End);

			return true;
		}

		/// <summary>
		/// Wraps the table-level conversion. The entity map and the id sequence move on only for
		/// non-null results, and the ref parameter carries the advanced sequence back into the
		/// caller's local.
		/// </summary>
		private static Change CreateChange(SourceChangeDto sourceChange, System.Collections.Generic.Dictionary<int, Change> lastChangeByEntityId, ref RandomSequence nextChangeId)
		{
			var change = ChangeLogContentTable.CreateChange(sourceChange, lastChangeByEntityId, nextChangeId);
			if (change != null)
			{
				lastChangeByEntityId[change.EntityId] = change;
				nextChangeId = nextChangeId.Next();
			}
			return change;
		}

		/// <summary>
		/// Eight random bytes, Base32-encoded and lowercased. The key is embedded in table names
		/// and in the "Timeline/Content/{key}/Id" sequence name.
		/// </summary>
		private string CreateChangeLogKey()
		{
			byte[] binary = new byte[8];
			_randomKeyGenerator.GetBytes(binary);
			return Base32.Encode(binary).ToLowerInvariant();
		}
	}
}
