/*
 * Creates and removes the plugin's three database tables: one for stories, one for media tags and
 * one mapping tags to media files. Up creates each table only when it does not yet exist, so a
 * table already present is left untouched while the missing ones are still created. Each table
 * gets a unique index over its natural key: story SystemName, tag Slug, and the tag/file pair.
 * Down drops the tables in the reverse order of creation, each only if it exists, so it also
 * completes against a partially created schema.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.EasyCreator.Migrations
{
    // Initial schema of the plugin, applied when the plugin is installed.
    [MigrationVersion("2026-06-16 12:00:00", "QUALARA.EasyCreator: initial schema")]
    internal class InitialCreate : Migration
    {
        /// <summary>
        /// Table names shared by Up and Down; changing one here changes both creation and removal.
        /// </summary>
        private const string STORY_TABLE = "QualaraEasyCreator_Story";
        private const string TAG_TABLE = "QualaraEasyCreator_MediaTag";
        private const string TAG_MAP_TABLE = "QualaraEasyCreator_MediaTag_Mapping";

        public override void Up()
        {
            // Story entity carries every per-block type (Slider, Blog, banners...) in one
            // table. Per-type columns are nullable.
            if (!Schema.Table(STORY_TABLE).Exists())
            {
                // Boolean flags default to false except IsPublished, which defaults to true, so a
                // row inserted without that value is published; CreatedOnUtc and UpdatedOnUtc have
                // no default and must be supplied on every insert.
                Create.Table(STORY_TABLE)
                    .WithIdColumn()
                    .WithColumn("StoryType").AsInt32().NotNullable().WithDefaultValue(0)
                    .Indexed("IX_QualaraEasyCreator_Story_StoryType")
                    .WithColumn("SystemName").AsString(255).NotNullable()
                        .Indexed("IX_QualaraEasyCreator_Story_SystemName")
                    .WithColumn("Title").AsString(255).Nullable()

                    // Widget zone assignments.
                    .WithColumn("WidgetZones").AsString(1000).Nullable()

                    // Audience targeting.
                    .WithColumn("Targets").AsString(2000).Nullable()
                    .WithColumn("Priority").AsInt32().NotNullable().WithDefaultValue(0)

                    // Rendered output cache.
                    .WithColumn("HtmlCache").AsString(int.MaxValue).Nullable()
                    .WithColumn("CssCache").AsString(int.MaxValue).Nullable()

                    // Native block type key.
                    .WithColumn("TemplateKey").AsString(100).Nullable()

                    // Blog story shape (visual post).
                    .WithColumn("Excerpt").AsString(2000).Nullable()
                    .WithColumn("FeaturedMediaFileId").AsInt32().Nullable()
                    .WithColumn("AuthorCustomerId").AsInt32().Nullable()
                    .WithColumn("BlogPublishedOnUtc").AsDateTime2().Nullable()

                    // Slider story shape (per-story slider config).
                    .WithColumn("SliderConfigJson").AsString(int.MaxValue).Nullable()

                    // HTML emission controls.
                    .WithColumn("HtmlId").AsString(50).Nullable()
                    .WithColumn("BodyCssClass").AsString(255).Nullable()
                    .WithColumn("IncludeInSitemap").AsBoolean().NotNullable().WithDefaultValue(false)
                    .WithColumn("RenderAsWidget").AsBoolean().NotNullable().WithDefaultValue(false)
                    .WithColumn("MetaTitle").AsString(400).Nullable()
                    .WithColumn("MetaDescription").AsString(4000).Nullable()
                    .WithColumn("MetaKeywords").AsString(400).Nullable()

                    // Publishing + store/ACL restrictions.
                    .WithColumn("IsPublished").AsBoolean().NotNullable().WithDefaultValue(true)
                    .WithColumn("PublishFromUtc").AsDateTime2().Nullable()
                    .WithColumn("PublishUntilUtc").AsDateTime2().Nullable()
                    .WithColumn("LimitedToStores").AsBoolean().NotNullable().WithDefaultValue(false)
                    .WithColumn("SubjectToAcl").AsBoolean().NotNullable().WithDefaultValue(false)

                    .WithColumn("CreatedOnUtc").AsDateTime2().NotNullable()
                    .WithColumn("UpdatedOnUtc").AsDateTime2().NotNullable();

                // The unique index makes SystemName a lookup key: inserting a second story with
                // the same SystemName is rejected by the database.
                Create.Index("UX_QualaraEasyCreator_Story_SystemName")
                    .OnTable(STORY_TABLE)
                    .OnColumn("SystemName").Ascending()
                    .WithOptions().Unique();
            }

            if (!Schema.Table(TAG_TABLE).Exists())
            {
                // Name and Slug are both required and capped at 100 characters; CreatedOnUtc has
                // no default, so every insert must set it.
                Create.Table(TAG_TABLE)
                    .WithIdColumn()
                    .WithColumn("Name").AsString(100).NotNullable()
                    .WithColumn("Slug").AsString(100).NotNullable()
                        .Indexed("IX_QualaraEasyCreator_MediaTag_Slug")
                    .WithColumn("CreatedOnUtc").AsDateTime2().NotNullable();

                // Slug is unique, so two tags with the same slug cannot coexist even if their
                // names differ.
                Create.Index("UX_QualaraEasyCreator_MediaTag_Slug")
                    .OnTable(TAG_TABLE)
                    .OnColumn("Slug").Ascending()
                    .WithOptions().Unique();
            }

            if (!Schema.Table(TAG_MAP_TABLE).Exists())
            {
                // Join table holding only its own Id plus a tag id and a media file id, each
                // indexed on its own for lookups from either side.
                Create.Table(TAG_MAP_TABLE)
                    .WithIdColumn()
                    .WithColumn("QualaraMediaTagId").AsInt32().NotNullable()
                        .Indexed("IX_QualaraEasyCreator_TagMap_Tag")
                    .WithColumn("MediaFileId").AsInt32().NotNullable()
                        .Indexed("IX_QualaraEasyCreator_TagMap_File");

                // Composite unique index: a given tag is attached to a given file at most once, so
                // a second row pairing tag 3 with file 17 is rejected.
                Create.Index("UX_QualaraEasyCreator_TagMap_TagFile")
                    .OnTable(TAG_MAP_TABLE)
                    .OnColumn("QualaraMediaTagId").Ascending()
                    .OnColumn("MediaFileId").Ascending()
                    .WithOptions().Unique();
            }
        }

        public override void Down()
        {
            // The mapping table goes first because its rows hold tag ids, the reverse of the order
            // Up created the tables in.
            if (Schema.Table(TAG_MAP_TABLE).Exists())
            {
                Delete.Table(TAG_MAP_TABLE);
            }

            if (Schema.Table(TAG_TABLE).Exists())
            {
                Delete.Table(TAG_TABLE);
            }

            // The story table is independent of the two tag tables and is removed last.
            if (Schema.Table(STORY_TABLE).Exists())
            {
                Delete.Table(STORY_TABLE);
            }
        }
    }
}
