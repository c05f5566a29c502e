/*
 * Schema migration that, when the story table is present, adds a nullable unbounded LayoutJson
 * text column and a required ParallaxScrolling flag defaulting to false, and creates the template
 * table with a unique key index. Each step first checks whether its table or column exists, so Up
 * and Down can run against a database already partly in either state.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.EasyCreator.Migrations
{
    /// <summary>
    /// Adds the <c>LayoutJson</c> and <c>ParallaxScrolling</c> columns to the Story table
    /// and creates the <c>Template</c> table for reusable builder templates.
    /// </summary>
    [MigrationVersion("2026-06-19 09:00:00", "QUALARA.EasyCreator: add LayoutJson + ParallaxScrolling + Template table")]
    internal class AddLayoutJson : FluentMigrator.Migration
    {
        const string STORY_TABLE = "QualaraEasyCreator_Story";
        const string TEMPLATE_TABLE = "QualaraEasyCreator_Template";

        public override void Up()
        {
            // If the story table is absent, nothing is added to it, but the template table below
            // is still created.
            if (Schema.Table(STORY_TABLE).Exists())
            {
                if (!Schema.Table(STORY_TABLE).Column("LayoutJson").Exists())
                {
                    Alter.Table(STORY_TABLE)
                        .AddColumn("LayoutJson").AsString(int.MaxValue).Nullable();
                }

                if (!Schema.Table(STORY_TABLE).Column("ParallaxScrolling").Exists())
                {
                    // The false default lets a required column be added to a table that already
                    // holds rows; every existing story gets false.
                    Alter.Table(STORY_TABLE)
                        .AddColumn("ParallaxScrolling").AsBoolean().NotNullable()
                        .WithDefaultValue(false);
                }
            }

            if (!Schema.Table(TEMPLATE_TABLE).Exists())
            {
                // WithIdColumn supplies the Id key column; both timestamps are required, so every
                // insert must set them.
                Create.Table(TEMPLATE_TABLE)
                    .WithIdColumn()
                    .WithColumn("Key").AsString(100).NotNullable()
                        .Indexed("IX_QualaraEasyCreator_Template_Key")
                    .WithColumn("Name").AsString(255).Nullable()
                    .WithColumn("Description").AsString(1000).Nullable()
                    .WithColumn("LayoutJson").AsString(int.MaxValue).Nullable()
                    .WithColumn("IsSystem").AsBoolean().NotNullable().WithDefaultValue(false)
                    .WithColumn("CreatedOnUtc").AsDateTime2().NotNullable()
                    .WithColumn("UpdatedOnUtc").AsDateTime2().NotNullable();

                // This unique index keeps Key values distinct across templates, so inserting a
                // second template with an existing key fails.
                Create.Index("UX_QualaraEasyCreator_Template_Key")
                    .OnTable(TEMPLATE_TABLE)
                    .OnColumn("Key").Ascending()
                    .WithOptions().Unique();
            }
        }

        public override void Down()
        {
            // Down undoes Up: the template table goes first, then each story column is dropped
            // only if it is present.
            if (Schema.Table(TEMPLATE_TABLE).Exists())
            {
                Delete.Table(TEMPLATE_TABLE);
            }

            if (Schema.Table(STORY_TABLE).Exists())
            {
                if (Schema.Table(STORY_TABLE).Column("ParallaxScrolling").Exists())
                    Delete.Column("ParallaxScrolling").FromTable(STORY_TABLE);

                if (Schema.Table(STORY_TABLE).Column("LayoutJson").Exists())
                    Delete.Column("LayoutJson").FromTable(STORY_TABLE);
            }
        }
    }
}
