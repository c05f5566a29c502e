// Stand-in for the host platform (Smartstore): theme settings.
using Smartstore.Core.Configuration;

namespace Smartstore.Core.Theming
{
    public class ThemeSettings : ISettings
    {
        public string DefaultTheme { get; set; } = "Flex";
        public bool AllowCustomerToSelectTheme { get; set; }
    }
}
