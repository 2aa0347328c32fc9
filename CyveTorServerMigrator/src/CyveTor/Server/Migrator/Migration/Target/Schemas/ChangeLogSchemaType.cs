using System;

namespace CyveTor.Server.Migrator.Migration.Target.Schemas
{
    public class ChangeLogSchemaType
    {
        public ChangeLogSchemaType BaseType { get; private set; }

        public string Name { get; private set; }

        public Version Version { get; private set; }

        public ChangeLogSchemaType(ChangeLogSchemaType baseType, string name, Version version)
        {
            BaseType = baseType;
            Name = name;
            Version = version;
        }

        /// <summary>
        /// Value equality over name, version and the whole base type chain, compared recursively.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as ChangeLogSchemaType);
        }

        public override int GetHashCode()
        {
            // Null parts hash as 0. The 397 multiplier spreads the three parts apart.
            return ((BaseType?.GetHashCode() ?? 0) * 397 ^ (Name?.GetHashCode() ?? 0)) * 397 ^ (Version?.GetHashCode() ?? 0);
        }

        protected bool Equals(ChangeLogSchemaType other)
        {
            return other != null && Equals(BaseType, other.BaseType) && string.Equals(Name, other.Name) && Equals(Version, other.Version);
        }
    }
}
