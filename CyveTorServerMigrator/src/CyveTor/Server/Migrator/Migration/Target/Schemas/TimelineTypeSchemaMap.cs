using System;
using System.Collections.Generic;
using System.Linq;
using CyveTor.Server.Migrator.Infrastructure;

namespace CyveTor.Server.Migrator.Migration.Target.Schemas
{
    public static class TimelineTypeSchemaMap
    {
        private static readonly Dictionary<string, ChangeLogSchema> _schemaByTimelineType = new Dictionary<string, ChangeLogSchema>
        {
            { "CyveTor/Applications", ChangeLogSchemas.Application },
            { "CyveTor/ComputerUsage", ChangeLogSchemas.ComputerUsage },
            { "CyveTor/Documents", ChangeLogSchemas.Document },
            { "CyveTor/Tags", ChangeLogSchemas.Tag }
        };

        /// <summary>
        /// Reverse lookup from schema name to timeline type. ToDictionary throws if two schemas
        /// share a name.
        /// </summary>
        private static readonly Dictionary<string, string> _timelineTypeBySchemaName = _schemaByTimelineType.ToDictionary(kv => kv.Value.Type.Name, kv => kv.Key);

        private static readonly Dictionary<string, ChangeLogSchema> _baseSchemaByGenericTimelineType = new Dictionary<string, ChangeLogSchema>
        {
            { "CyveTor/Generic/Group", ChangeLogSchemas.Group },
            { "CyveTor/Generic/GroupList", ChangeLogSchemas.GroupList },
        };

        private static readonly Dictionary<string, string> _genericTimelineTypeByBaseSchemaName = _baseSchemaByGenericTimelineType.ToDictionary(kv => kv.Value.Type.Name, kv => kv.Key);

        /// <summary>
        /// A null or empty type gives null. A known type is returned only if genericTypeName is
        /// null or equals its base type name. An unknown type gets a new schema derived from the
        /// generic base, which is Group when genericTypeName is null.
        /// </summary>
        public static ChangeLogSchema GetSchema(string typeName, string genericTypeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            var schema = _schemaByTimelineType.GetValueOrDefault(typeName);

            if (schema == null)
            {
                // An unrecognised generic name yields no base, so the call returns null.
                var baseSchema = genericTypeName == null ? ChangeLogSchemas.Group : _baseSchemaByGenericTimelineType.GetValueOrDefault(genericTypeName);

                if (baseSchema == null)
                {
                    return null;
                }

                // Builds a new instance on every call. For example, ("X", null) gives schema "X"
                // based on "CyveTor/Generic/Group".
                return baseSchema.CreateInherited(typeName, new Version(1, 0, 0, 0));
            }

            // BaseType is set for every mapped schema, since each one comes from CreateInherited.
            if (genericTypeName != null && genericTypeName != schema.Type.BaseType.Name)
            {
                return null;
            }

            return schema;
        }

        /// <summary>
        /// The inverse of GetSchema. An unknown schema name passes through as the timeline type.
        /// The base name must be one of the two generic schemas, or this throws.
        /// </summary>
        public static Tuple<string, string> GetTimelineTypeAndGenericType(string schemaName, string baseSchemaName)
        {
            if (schemaName == null)
            {
                throw new ArgumentNullException("schemaName");
            }

            if (baseSchemaName == null)
            {
                throw new ArgumentNullException("baseSchemaName");
            }

            var genericTypeName = _genericTimelineTypeByBaseSchemaName.GetValueOrDefault(baseSchemaName);

            if (genericTypeName == null)
            {
                throw new ArgumentException(string.Format("Invalid base schema name ('{0}').", baseSchemaName));
            }

            return Tuple.Create(
                _timelineTypeBySchemaName.GetValueOrDefault(schemaName) ?? schemaName,
                genericTypeName
            );
        }
    }
}
