/*
 * Holds one page of stories for the admin list, together with the query parameters that produced
 * it. It also holds a count for each tab, view counts in a dictionary keyed by an int, and every
 * zone offered for filtering. TotalPages is derived from TotalCount and PageSize.
 */
using QUALARA.EasyCreator.Domain;

namespace QUALARA.EasyCreator.Models
{
    // Liste der Storys (Admin-CMS) mit Suche/Filterung/Paging.
    public class StoryListModel
    {
        public List<EasyStory> Items { get; set; } = new();

        public int TotalCount { get; set; }

        // Anzahl der Einträge je Tab.
        public int StoriesTabCount { get; set; }
        public int BlogTabCount { get; set; }

        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 20;

        // URL-Parameter
        public string Q { get; set; }
        public string Type { get; set; }    // "" = alle
        public string Published { get; set; }    // "" | "1" | "0"
        public string Zone { get; set; }

        // Tab-Umschaltung
        public string Scope { get; set; } = "stories"; // "stories" | "blog"
        /// <summary>
        /// The comparison ignores case, and a null Scope returns false, so any value other than
        /// blog is treated as the stories tab.
        /// </summary>
        public bool IsBlogScope => string.Equals(Scope, "blog", StringComparison.OrdinalIgnoreCase);

        // Zusatzdaten je Zeile
        public Dictionary<int, int> ViewCounts { get; set; } = new();

        public List<string> AllZones { get; set; } = new();

        /// <summary>
        /// Divides as double and rounds up, so 41 items at 20 per page give 3 pages. The result
        /// never falls below 1: zero items still give 1, and a PageSize of 0 or less returns 1
        /// without dividing.
        /// </summary>
        public int TotalPages
        {
            get
            {
                if (PageSize <= 0)
                {
                    return 1;
                }
                return Math.Max(1, (int)Math.Ceiling((double)TotalCount / PageSize));
            }
        }
    }
}
