/*
 * Migration that adds a required ParallaxPlus flag to the story table and removes it on Down,
 * doing nothing when the table is missing or the column is already in the wanted state.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.EasyCreator.Migrations
{
    /// <summary>
    /// Spaltenweiser Parallax – <c>Story.ParallaxPlus</c> (Bit, Default 0).
    /// </summary>
    [MigrationVersion("2026-06-21 10:00:00", "QUALARA.EasyCreator: add ParallaxPlus")]
    internal class AddParallaxPlus : FluentMigrator.Migration
    {
        private const string STORY_TABLE = "QualaraEasyCreator_Story";

        public override void Up()
        {
            if (Schema.Table(STORY_TABLE).Exists()
                && !Schema.Table(STORY_TABLE).Column("ParallaxPlus").Exists())
            {
                // The false default fills existing rows, so stories keep this option off until it
                // is set.
                Alter.Table(STORY_TABLE)
                    .AddColumn("ParallaxPlus").AsBoolean().NotNullable()
                    .WithDefaultValue(false);
            }
        }

        public override void Down()
        {
            if (Schema.Table(STORY_TABLE).Exists()
                && Schema.Table(STORY_TABLE).Column("ParallaxPlus").Exists())
            {
                Delete.Column("ParallaxPlus").FromTable(STORY_TABLE);
            }
        }
    }
}
