/*
 * Creates the two tables behind social posting: one for accounts (provider, optional channel,
 * display name, enabled flag, credentials, message template, store and display order) and one that
 * records a post of a story to an account with its status, external id and URL, error text and
 * attempt count. Each table is created only when absent, so Up does nothing for a table that
 * already exists. Down drops the post table first, then the account table, the reverse of Up's
 * creation order.
 */
using FluentMigrator;
using Smartstore.Core.Data.Migrations;

namespace QUALARA.EasyCreator.Migrations
{
    [MigrationVersion("2026-07-08 09:00:00", "QUALARA.EasyCreator: add social posting")]
    internal class AddSocialPosting : Migration
    {
        private const string ACCOUNT_TABLE = "QualaraEasyCreator_SocialAccount";
        private const string POST_TABLE = "QualaraEasyCreator_SocialPost";

        public override void Up()
        {
            // An existing table is left as it is, even if its columns differ from this definition.
            if (!Schema.Table(ACCOUNT_TABLE).Exists())
            {
                Create.Table(ACCOUNT_TABLE)
                    .WithIdColumn()
                    .WithColumn("Provider").AsString(30).NotNullable()
                    .WithColumn("Channel").AsString(30).Nullable()
                    .WithColumn("DisplayName").AsString(255).NotNullable()
                    .WithColumn("Enabled").AsBoolean().NotNullable().WithDefaultValue(true)
                    .WithColumn("CredentialsEncrypted").AsString(int.MaxValue).Nullable()
                    .WithColumn("MessageTemplate").AsString(int.MaxValue).Nullable()
                    .WithColumn("StoreId").AsInt32().NotNullable().WithDefaultValue(0)
                    .WithColumn("DisplayOrder").AsInt32().NotNullable().WithDefaultValue(0)
                    .WithColumn("CreatedOnUtc").AsDateTime2().NotNullable()
                    .WithColumn("UpdatedOnUtc").AsDateTime2().NotNullable();
            }

            if (!Schema.Table(POST_TABLE).Exists())
            {
                Create.Table(POST_TABLE)
                    .WithIdColumn()
                    .WithColumn("StoryId").AsInt32().NotNullable().Indexed("IX_QualaraEasyCreator_SocialPost_StoryId")
                    .WithColumn("ChannelAccountId").AsInt32().NotNullable().Indexed("IX_QualaraEasyCreator_SocialPost_AccountId")
                    .WithColumn("Status").AsInt32().NotNullable().WithDefaultValue(0)
                    .WithColumn("PostedOnUtc").AsDateTime2().Nullable()
                    .WithColumn("ExternalId").AsString(255).Nullable()
                    .WithColumn("ExternalUrl").AsString(1000).Nullable()
                    .WithColumn("Error").AsString(int.MaxValue).Nullable()
                    .WithColumn("Attempts").AsInt32().NotNullable().WithDefaultValue(0)
                    .WithColumn("CreatedOnUtc").AsDateTime2().NotNullable()
                    .WithColumn("UpdatedOnUtc").AsDateTime2().NotNullable();

                // This index allows at most one post row per story and account pair, so inserting
                // a second row for the same pair fails. It is built only together with a new
                // table, so a post table that already exists gets no such index.
                Create.Index("UX_QualaraEasyCreator_SocialPost_Story_Account")
                    .OnTable(POST_TABLE)
                    .OnColumn("StoryId").Ascending()
                    .OnColumn("ChannelAccountId").Ascending()
                    .WithOptions().Unique();
            }
        }

        public override void Down()
        {
            if (Schema.Table(POST_TABLE).Exists())
            {
                Delete.Table(POST_TABLE);
            }

            if (Schema.Table(ACCOUNT_TABLE).Exists())
            {
                Delete.Table(ACCOUNT_TABLE);
            }
        }
    }
}
