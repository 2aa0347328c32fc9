using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CyveTor.Server.Migrator.Infrastructure;

namespace CyveTor.Server.Migrator.Migration.Target.Schemas
{
    public class ChangeLogSchema
    {
        public ChangeLogSchemaType Type { get; private set; }

        public ReadOnlyDictionary<string, ChangeLogEntityType> EntityTypes { get; private set; }

        public ChangeLogEntityType[] EntityTypesSortedByDependencies { get; private set; }

        public ChangeLogSchema(ChangeLogSchemaType type, params ChangeLogEntityType[] entityTypes)
            : this(type, entityTypes.ToReadOnlyDictionary(et => et.Name, et => et))
        {
        }

        public ChangeLogSchema(ChangeLogSchemaType type, IEnumerable<ChangeLogEntityType> entityTypes)
            : this(type, entityTypes.ToReadOnlyDictionary(et => et.Name, et => et))
        {
        }

        public ChangeLogSchema(ChangeLogSchemaType type, ReadOnlyDictionary<string, ChangeLogEntityType> entityTypes)
        {
            Type = type;
            EntityTypes = entityTypes;
            // Orders types so each type comes after the types its fields reference. A referenced
            // name missing from EntityTypes throws KeyNotFoundException here.
            EntityTypesSortedByDependencies = TopologicalSort.Sort(
                EntityTypes.Values,
                et => EnumerateReferencedEntityTypeNames(et).Select(entityTypeName => EntityTypes[entityTypeName])
            );
        }

        /// <summary>
        /// The result's type has this schema's type as BaseType. Entity types are shared with this
        /// schema, not rebuilt.
        /// </summary>
        public ChangeLogSchema CreateInherited(string name, System.Version version)
        {
            var clone = Clone();
            clone.Type = new ChangeLogSchemaType(clone.Type, name, version);
            return clone;
        }

        private ChangeLogSchema Clone()
        {
            // Reuses the same dictionary and recomputes the dependency order.
            return new ChangeLogSchema(Type, EntityTypes);
        }

        private IEnumerable<string> EnumerateReferencedEntityTypeNames(ChangeLogEntityType entityType)
        {
            // Distinct keeps a type referenced by several fields from appearing as a repeated
            // dependency.
            return entityType.Fields.Values
                .Where(f => f.ReferencedEntityTypeName != null)
                .Select(f => f.ReferencedEntityTypeName)
                .Distinct();
        }
    }
}
