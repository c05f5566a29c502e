/*
 * Adds a non-null FullWidth boolean column to the story table on upgrade and drops it on rollback.
 * Each direction is guarded by checks on the table and the column, so a repeated run does nothing.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.EasyCreator.Migrations
{
    /// <summary>
    /// Fügt QualaraEasyCreator_Story die FullWidth-Spalte hinzu.
    /// </summary>
    [MigrationVersion("2026-06-19 11:00:00", "QUALARA.EasyCreator: add FullWidth")]
    internal class AddFullWidth : Migration
    {
        private const string STORY_TABLE = "QualaraEasyCreator_Story";

        public override void Up()
        {
            if (Schema.Table(STORY_TABLE).Exists()
                && !Schema.Table(STORY_TABLE).Column("FullWidth").Exists())
            {
                // The default of false lets a NOT NULL column be added to a table that already
                // holds rows; every existing story starts with FullWidth false.
                Alter.Table(STORY_TABLE)
                    .AddColumn("FullWidth").AsBoolean().NotNullable().WithDefaultValue(false);
            }
        }

        public override void Down()
        {
            if (Schema.Table(STORY_TABLE).Exists()
                && Schema.Table(STORY_TABLE).Column("FullWidth").Exists())
            {
                Delete.Column("FullWidth").FromTable(STORY_TABLE);
            }
        }
    }
}
