using System;

namespace CyveTor.Server.Migrator.Migration.Target.Schemas
{
    public class ChangeLogSchemas
    {
        /// <summary>
        /// Activity references group, and group references folder, so the sorted order is folder,
        /// group, activity.
        /// </summary>
        public static readonly ChangeLogSchema Group = new ChangeLogSchema(
            new ChangeLogSchemaType(null, "CyveTor/Generic/Group", new Version(1, 0, 0, 0)),
            new ChangeLogEntityType(
                EntityTypes.Activity,
                null,
                new ChangeLogEntityField("groupId", referencedEntityTypeName: EntityTypes.Group)
            ),
            new ChangeLogEntityType(
                EntityTypes.Group,
                "key",
                new ChangeLogEntityField("folderId", referencedEntityTypeName: EntityTypes.Folder)
            ),
            new ChangeLogEntityType(EntityTypes.Folder, "key")
        );

        /// <summary>
        /// The group list is keyed by groupIds, and that same field references groups.
        /// </summary>
        public static readonly ChangeLogSchema GroupList = new ChangeLogSchema(
            new ChangeLogSchemaType(null, "CyveTor/Generic/GroupList", new Version(1, 0, 0, 0)),
            new ChangeLogEntityType(
                EntityTypes.Activity,
                null,
                new ChangeLogEntityField("groupListId", referencedEntityTypeName: EntityTypes.GroupList)
            ),
            new ChangeLogEntityType(
                EntityTypes.GroupList,
                "groupIds",
                new ChangeLogEntityField("groupIds", referencedEntityTypeName: EntityTypes.Group)
            ),
            new ChangeLogEntityType(EntityTypes.Group, "key")
        );

        /// <summary>
        /// Static initializers run in textual order, so Group and GroupList must stay declared
        /// above these derived schemas.
        /// </summary>
        public static readonly ChangeLogSchema Application = Group.CreateInherited("CyveTor/Applications", new Version(1, 0, 0, 0));

        public static readonly ChangeLogSchema Document = Group.CreateInherited("CyveTor/Documents", new Version(1, 0, 0, 0));

        public static readonly ChangeLogSchema ComputerUsage = Group.CreateInherited("CyveTor/ComputerUsage", new Version(1, 0, 0, 0));

        public static readonly ChangeLogSchema Tag = GroupList.CreateInherited("CyveTor/Tags", new Version(1, 0, 0, 0));
    }
}
