/*
 * Adds a non-nullable boolean HasContent column, defaulting to false, to the template table, and
 * Down removes it again. Both steps first check that the table exists and whether the column does,
 * so each does nothing when the table is missing or the schema is already in its target state.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.EasyCreator.Migrations
{
    [MigrationVersion("2026-07-14 14:00:00", "QUALARA.EasyCreator: add Template HasContent")]
    internal class AddTemplateHasContent : Migration
    {
        private const string TEMPLATE_TABLE = "QualaraEasyCreator_Template";

        public override void Up()
        {
            if (Schema.Table(TEMPLATE_TABLE).Exists() && !Schema.Table(TEMPLATE_TABLE).Column("HasContent").Exists())
            {
                // Existing rows get false from the default, which the non-nullable column
                // requires.
                Alter.Table(TEMPLATE_TABLE)
                    .AddColumn("HasContent").AsBoolean().NotNullable().WithDefaultValue(false);
            }
        }

        public override void Down()
        {
            if (Schema.Table(TEMPLATE_TABLE).Exists() && Schema.Table(TEMPLATE_TABLE).Column("HasContent").Exists())
            {
                Delete.Column("HasContent").FromTable(TEMPLATE_TABLE);
            }
        }
    }
}
