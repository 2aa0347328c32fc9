using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CyveTor.Server.Migrator.Migration.Target
{
    // The field values of a change log entity, by field name (see ChangeLogSchemas).
    public class EntityValues : Dictionary<string, object>
    {
        public bool IsEmpty => Count == 0;

        // The values of this (the new state) that differ from previousValues; a field that is gone becomes null.
        public EntityValues GetChangedValues(EntityValues previousValues)
        {
            var result = new EntityValues();

            // The union includes fields that exist only in previousValues. For those, TryGetValue
            // leaves value null.
            foreach (var name in Keys.Union(previousValues?.Keys ?? Enumerable.Empty<string>()))
            {
                TryGetValue(name, out var value);
                object previousValue = null;
                previousValues?.TryGetValue(name, out previousValue);

                // JSON text compares arrays and boxed values by content, e.g. two separate int[]
                // {1, 2} are equal.
                if (JsonConvert.SerializeObject(value) != JsonConvert.SerializeObject(previousValue))
                {
                    result[name] = value;
                }
            }

            return result;
        }
    }
}
