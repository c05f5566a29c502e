/*
 * Adds a nullable Tags string column, up to 4000 characters long, to the story table on upgrade
 * and drops it on rollback. Each direction first checks that the table exists and tests for the
 * column, so a repeated run, or a database without the table, changes nothing.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.EasyCreator.Migrations
{
    /// <summary>
    /// Fügt QualaraEasyCreator_Story die Spalte Tags hinzu.
    /// </summary>
    [MigrationVersion("2026-07-07 10:00:00", "QUALARA.EasyCreator: add Blog Tags")]
    internal class AddBlogTags : Migration
    {
        private const string STORY_TABLE = "QualaraEasyCreator_Story";

        public override void Up()
        {
            if (Schema.Table(STORY_TABLE).Exists()
                && !Schema.Table(STORY_TABLE).Column("Tags").Exists())
            {
                // Nullable, so existing story rows need no value when the column is added.
                Alter.Table(STORY_TABLE)
                    .AddColumn("Tags").AsString(4000).Nullable();
            }
        }

        public override void Down()
        {
            if (Schema.Table(STORY_TABLE).Exists()
                && Schema.Table(STORY_TABLE).Column("Tags").Exists())
            {
                Delete.Column("Tags").FromTable(STORY_TABLE);
            }
        }
    }
}
