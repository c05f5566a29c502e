/*
 * Adds shortcut accessors on SmartDbContext for the five entity types of this module, so callers
 * can query them without naming db.Set<T>() each time.
 */
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;

namespace QUALARA.EasyCreator.Domain
{
    public static class SmartDbContextExtensions
    {
        /// <summary>
        /// Each call just forwards to Set&lt;T&gt;() and keeps no cached set of its own.
        /// </summary>
        public static DbSet<EasyStory> QualaraEasyCreatorStories(this SmartDbContext db) => db.Set<EasyStory>();

        public static DbSet<EasyLayoutTemplate> QualaraEasyCreatorTemplates(this SmartDbContext db) => db.Set<EasyLayoutTemplate>();

        public static DbSet<EasyPanel> QualaraEasyCreatorPanels(this SmartDbContext db) => db.Set<EasyPanel>();

        public static DbSet<SocialChannelAccount> QualaraEasyCreatorSocialAccounts(this SmartDbContext db) => db.Set<SocialChannelAccount>();

        public static DbSet<SocialPostLog> QualaraEasyCreatorSocialPosts(this SmartDbContext db) => db.Set<SocialPostLog>();
    }
}
