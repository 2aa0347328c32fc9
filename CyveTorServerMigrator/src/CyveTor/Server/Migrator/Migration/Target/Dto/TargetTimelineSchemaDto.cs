using System.Linq;
using CyveTor.Server.Migrator.Migration.Target.Schemas;

namespace CyveTor.Server.Migrator.Migration.Target.Dto
{
    public class TargetTimelineSchemaDto
    {
        public TargetSchemaTypeDto Type { get; set; }

        public TargetEntityTypeDto[] EntityTypes { get; set; }

        /// <summary>
        /// A null schema gives null. Entity types are written in the order of
        /// EntityTypesSortedByDependencies, so the array order keeps that ordering. Each field
        /// keeps only its name and its referenced type name.
        /// </summary>
        public static TargetTimelineSchemaDto CreateFrom(ChangeLogSchema schema)
        {
            if (schema == null)
            {
                return null;
            }

            return new TargetTimelineSchemaDto
            {
                Type = TargetSchemaTypeDto.CreateFrom(schema.Type),
                EntityTypes = schema.EntityTypesSortedByDependencies
                    .Select(et => new TargetEntityTypeDto
                    {
                        Name = et.Name,
                        KeyFieldName = et.KeyFieldName,
                        Fields = et.Fields.Values
                            .Select(f => new TargetEntityFieldDto { Name = f.Name, ReferencedEntityTypeName = f.ReferencedEntityTypeName })
                            .ToArray()
                    })
                    .ToArray()
            };
        }
    }
}
