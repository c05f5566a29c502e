/*
 * Migration that adds a nullable, unbounded SlotValuesJson text column to the story table and
 * drops it on Down, acting only when the table exists and the column is absent for Up or present
 * for Down.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.EasyCreator.Migrations
{
    /// <summary>
    /// Spalte <c>Story.SlotValuesJson</c> für EasyProdukt-Slot-Werte.
    /// </summary>
    [MigrationVersion("2026-06-17 09:00:00", "QUALARA.EasyCreator: add SlotValuesJson")]
    internal class AddSlotValues : FluentMigrator.Migration
    {
        const string STORY_TABLE = "QualaraEasyCreator_Story";

        public override void Up()
        {
            if (Schema.Table(STORY_TABLE).Exists()
                && !Schema.Table(STORY_TABLE).Column("SlotValuesJson").Exists())
            {
                // Nullable with no default, so existing stories hold null here until slot values
                // are stored.
                Alter.Table(STORY_TABLE)
                    .AddColumn("SlotValuesJson").AsString(int.MaxValue).Nullable();
            }
        }

        public override void Down()
        {
            if (Schema.Table(STORY_TABLE).Exists()
                && Schema.Table(STORY_TABLE).Column("SlotValuesJson").Exists())
            {
                Delete.Column("SlotValuesJson").FromTable(STORY_TABLE);
            }
        }
    }
}
