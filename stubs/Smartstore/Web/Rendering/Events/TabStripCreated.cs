// Stand-in for the host platform (Smartstore): the event an admin edit page publishes so modules can add tabs to its tab strip.
namespace Smartstore.Web.Rendering.Events
{
    /// <summary>A tab whose content the edit page loads from <see cref="Url"/> into its form.</summary>
    public class TabItem
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
    }

    public class TabStripCreated
    {
        public TabStripCreated(string tabStripName, object model)
        {
            TabStripName = tabStripName;
            Model = model;
        }

        /// <summary>"product-edit" or "category-edit".</summary>
        public string TabStripName { get; }

        /// <summary>The page's edit model.</summary>
        public object Model { get; }

        /// <summary>Tabs added by consumers.</summary>
        public List<TabItem> Tabs { get; } = new();
    }
}
