// Stand-in for the host platform (Smartstore): the plain storefront cart page (the current customer's cart items of the current store).
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Checkout.Cart;
using Smartstore.Core.Data;

namespace Smartstore.Web.Controllers
{
    /// <summary>
    /// Passes the raw ShoppingCartItem entities to the view, whereas Smartstore's cart page maps
    /// the cart into a view model first.
    /// </summary>
    public class ShoppingCartController : PublicController
    {
        private readonly SmartDbContext _db;

        public ShoppingCartController(SmartDbContext db) => _db = db;

        [HttpGet("/cart", Name = "ShoppingCart")]
        public async Task<IActionResult> Cart()
        {
            var customerId = Services.WorkContext.CurrentCustomer.Id;
            var storeId = Services.StoreContext.CurrentStore.Id;
            var items = await _db.Set<ShoppingCartItem>().AsNoTracking()
                .Include(x => x.Product)
                .Where(x => x.CustomerId == customerId && x.StoreId == storeId && x.ShoppingCartType == ShoppingCartType.ShoppingCart)
                .OrderBy(x => x.Id)
                .ToListAsync();

            ViewBag.Title = "Shopping cart";
            return View(items);
        }
    }
}
