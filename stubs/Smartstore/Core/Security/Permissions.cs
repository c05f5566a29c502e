// Stand-in for the host platform (Smartstore): permission system names.
namespace Smartstore.Core.Security
{
    public static class Permissions
    {
        public static class System
        {
            public const string Self = "system";
            public const string AccessBackend = "system.accessbackend";
            public const string AccessShop = "system.accessshop";
        }

        public static class Media
        {
            public const string Self = "media";
            public const string Read = "media.read";
            public const string Update = "media.update";
            public const string Create = "media.create";
            public const string Delete = "media.delete";
        }

        public static class Catalog
        {
            public static class Product
            {
                public const string Read = "catalog.product.read";
            }

            public static class Category
            {
                public const string Read = "catalog.category.read";
            }
        }
    }
}
