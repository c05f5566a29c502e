/*
 * Shapes a public blog listing page. BlogListModel holds one page of BlogSummaryItem entries with
 * paging numbers, a tag list, an archive grouped by year and then month, and the active tag or
 * month filter. BlogTagItem is reused both for the page-wide tag list and for each post's own
 * tags.
 */
namespace QUALARA.EasyCreator.Models.Public
{
    public class BlogListModel
    {
        public int TotalCount { get; set; }
        public string Heading { get; set; }
        public List<BlogSummaryItem> Items { get; set; } = new();
        /// <summary>
        /// An untouched model reports page 1 of 1 with a page size of 10.
        /// </summary>
        public int PageIndex { get; set; } = 1;
        public int PageCount { get; set; } = 1;
        public int PageSize { get; set; } = 10;
        public List<BlogArchiveYear> Archive { get; set; } = new();
        /// <summary>
        /// Both active filters are plain strings, so comparing them with BlogTagItem.Slug or
        /// BlogArchiveMonth.Key is up to the caller.
        /// </summary>
        public string ActiveTag { get; set; }
        public List<BlogTagItem> Tags { get; set; } = new();
        public string ActiveMonth { get; set; }
    }

    public class BlogSummaryItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Excerpt { get; set; }
        public string SeName { get; set; }
        public DateTime PublishedOn { get; set; }
        public string ImageUrl { get; set; }
        public List<BlogTagItem> Tags { get; set; } = new();
    }

    public class BlogTagItem
    {
        public string Name { get; set; }
        public string Slug { get; set; }
        public int Count { get; set; }
    }

    public class BlogArchiveYear
    {
        public int Year { get; set; }
        public List<BlogArchiveMonth> Months { get; set; } = new();
    }

    public class BlogArchiveMonth
    {
        /// <summary>
        /// Key and Label are separate strings, so the value held for a month can differ from the
        /// text shown for it.
        /// </summary>
        public string Key { get; set; }
        public string Label { get; set; }
        public int Count { get; set; }
    }
}
