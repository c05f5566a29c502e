/*
 * Migration that creates the panel table, which holds HTML tied to a story by StoryId and to a
 * node within it by NodeKey, and drops the table again on Down. Creation is skipped when the table
 * already exists.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.EasyCreator.Migrations
{
    /// <summary>
    /// Dedizierte Tabelle für <c>EasyPanel</c>.
    /// </summary>
    [MigrationVersion("2026-06-21 09:00:00", "QUALARA.EasyCreator: add EasyPanel entity")]
    internal class AddPanelEntity : FluentMigrator.Migration
    {
        private const string TABLE = "QualaraEasyCreator_Panel";

        public override void Up()
        {
            if (!Schema.Table(TABLE).Exists())
            {
                // StoryId has its own index, and no foreign key is declared, so the database does
                // not link it to a story row.
                Create.Table(TABLE)
                    .WithIdColumn()
                    .WithColumn("StoryId").AsInt32().NotNullable()
                        .Indexed("IX_QualaraEasyCreator_Panel_StoryId")
                    .WithColumn("NodeKey").AsString(50).NotNullable()
                    .WithColumn("Type").AsString(50).Nullable()
                    .WithColumn("Html").AsString(int.MaxValue).Nullable()
                    .WithColumn("CreatedOnUtc").AsDateTime2().NotNullable()
                    .WithColumn("UpdatedOnUtc").AsDateTime2().NotNullable();

                // The composite index serves lookups by story and node together; it is not unique,
                // so one story may hold several panels with the same NodeKey.
                Create.Index("IX_QualaraEasyCreator_Panel_Story_Node")
                    .OnTable(TABLE)
                    .OnColumn("StoryId").Ascending()
                    .OnColumn("NodeKey").Ascending();
            }
        }

        public override void Down()
        {
            if (Schema.Table(TABLE).Exists())
            {
                Delete.Table(TABLE);
            }
        }
    }
}
