using System;
using System.Collections.Generic;

namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    public class TargetTimelineDto
    {
        public string PublishKey { get; set; }

        public string EnvironmentId { get; set; }

        public string Name { get; set; }

        public TargetTimelineSchemaDto Schema { get; set; }

        public TargetTimelineChangeLogDto PublicChangeLog { get; set; }

        /// <summary>
        /// The migration writes this empty, and also UndoChangeLogUnusedUtcTimes. Only
        /// PublicChangeLog is set.
        /// </summary>
        public TargetTimelineChangeLogDto[] UndoChangeLogs { get; set; }

        public KeyValuePair<string, DateTime>[] UndoChangeLogUnusedUtcTimes { get; set; }

        public string UpdateProtocol { get; set; }
    }
}
