using System.Collections.Generic;
using System.Collections.ObjectModel;
using CyveTor.Server.Migrator.Infrastructure;

namespace CyveTor.Server.Migrator.Migration.Target.Schemas
{
    /// <summary>
    /// KeyFieldName may be null, as for activity types in ChangeLogSchemas.
    /// </summary>
    public class ChangeLogEntityType
    {
        public string Name { get; private set; }

        public string KeyFieldName { get; private set; }

        public ReadOnlyDictionary<string, ChangeLogEntityField> Fields { get; private set; }

        public ChangeLogEntityType(string name, string keyFieldName, params ChangeLogEntityField[] fields)
            : this(name, keyFieldName, (IEnumerable<ChangeLogEntityField>)fields)
        {
        }

        public ChangeLogEntityType(string name, string keyFieldName, IEnumerable<ChangeLogEntityField> fields)
        {
            Name = name;
            KeyFieldName = keyFieldName;
            // Fields are keyed by name, so each field name identifies one field.
            Fields = fields.ToReadOnlyDictionary(f => f.Name, f => f);
        }
    }
}
