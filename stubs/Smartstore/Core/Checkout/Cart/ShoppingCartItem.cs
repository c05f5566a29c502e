// Stand-in for the host platform (Smartstore): the shopping cart item entity (one product line of a customer's cart or wishlist).
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Identity;
using Smartstore.Domain;

namespace Smartstore.Core.Checkout.Cart
{
    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }

        public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;

        public int CustomerId { get; set; }
        public Customer Customer { get; set; }

        public int ProductId { get; set; }
        public Product Product { get; set; }

        public int Quantity { get; set; } = 1;

        public DateTime CreatedOnUtc { get; set; }

        public DateTime UpdatedOnUtc { get; set; }
    }
}
