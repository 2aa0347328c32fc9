using CyveTor.Server.Migrator.Migration.Target.Schemas;

namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    public class TargetSchemaTypeDto
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public TargetSchemaTypeDto BaseType { get; set; }

        /// <summary>
        /// A null input gives null. The method recurses through BaseType, so the chain ends at the
        /// first type without a base.
        /// </summary>
        public static TargetSchemaTypeDto CreateFrom(ChangeLogSchemaType type)
        {
            if (type == null)
            {
                return null;
            }

            return new TargetSchemaTypeDto
            {
                Name = type.Name,
                Version = type.Version.ToString(),
                BaseType = CreateFrom(type.BaseType)
            };
        }
    }
}
