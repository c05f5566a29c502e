using System.Net.Http;
using QUALARA.EasyCreator.Services;
using Smartstore.Core.Checkout.Cart;
using Smartstore.Core.Stores;
using Smartstore.Web.Controllers;

namespace QUALARA.EasyCreator.Controllers
{
    /// <summary>
    /// Storefront endpoints behind the links the story renderers emit: the add-to-cart button
    /// (<c>/easycreator/addtocart</c>) and the iframe panel's frame proxy (<c>/easycreator/frameproxy</c>).
    /// Both answer 404 while the stories feature is inactive.
    /// </summary>
    [Route("easycreator")]
    public class EasyCreatorController : PublicController
    {
        private static readonly System.Text.RegularExpressions.Regex HeadTag = new(@"<head(\s[^>]*)?>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        private readonly SmartDbContext _db;
        private readonly IEasyCreatorFeatures _features;
        private readonly IAclService _aclService;
        private readonly IStoreMappingService _storeMappingService;
        private readonly IHttpClientFactory _httpClientFactory;

        public EasyCreatorController(
            SmartDbContext db,
            IEasyCreatorFeatures features,
            IAclService aclService,
            IStoreMappingService storeMappingService,
            IHttpClientFactory httpClientFactory)
        {
            _db = db;
            _features = features;
            _aclService = aclService;
            _storeMappingService = storeMappingService;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Adds one piece of the product to the current customer's cart in the current store
        /// (<paramref name="exclusive"/>: the cart holds only this product afterwards), then
        /// forwards to the cart page or back to the page the button was on. A product that is
        /// unknown, deleted, unpublished or not available to the customer is refused with 404.
        /// </summary>
        [HttpGet("addtocart")]
        public async Task<IActionResult> AddToCart(int productId, bool exclusive = false, bool forward = true)
        {
            if (!_features.StoriesActive)
            {
                return NotFound();
            }

            var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null || product.Deleted || !product.Published
                || !await _aclService.AuthorizeAsync(product)
                || !await _storeMappingService.AuthorizeAsync(product))
            {
                return NotFound();
            }

            var customerId = Services.WorkContext.CurrentCustomer.Id;
            var storeId = Services.StoreContext.CurrentStore.Id;
            var cart = await _db.Set<ShoppingCartItem>()
                .Where(x => x.CustomerId == customerId && x.StoreId == storeId && x.ShoppingCartType == ShoppingCartType.ShoppingCart)
                .ToListAsync();

            if (exclusive)
            {
                _db.Set<ShoppingCartItem>().RemoveRange(cart.Where(x => x.ProductId != productId));
            }

            var now = DateTime.UtcNow;
            var item = cart.FirstOrDefault(x => x.ProductId == productId);
            if (item == null)
            {
                _db.Set<ShoppingCartItem>().Add(new ShoppingCartItem
                {
                    CustomerId = customerId,
                    StoreId = storeId,
                    ShoppingCartType = ShoppingCartType.ShoppingCart,
                    ProductId = productId,
                    Quantity = 1,
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });
            }
            else if (!exclusive)
            {
                item.Quantity++;
                item.UpdatedOnUtc = now;
            }

            await _db.SaveChangesAsync();

            if (forward)
            {
                return RedirectToRoute("ShoppingCart");
            }

            // Back to the page of the button when the referrer is this shop, else to the home page.
            var referrer = Request.GetTypedHeaders().Referer;
            if (referrer != null && referrer.IsAbsoluteUri
                && string.Equals(referrer.Authority, Request.Host.Value, StringComparison.OrdinalIgnoreCase))
            {
                return LocalRedirect(referrer.PathAndQuery);
            }

            return LocalRedirect((Request.PathBase.Value ?? string.Empty) + "/");
        }

        /// <summary>
        /// Answers the content of an http(s) page for the iframe panel; an HTML page gets a
        /// &lt;base&gt; so its relative links and resources point at the original site. A missing
        /// or non-http(s) URL is refused with 400, an unreachable page with 502. The answer carries a
        /// CSP sandbox, so the page's scripts do not run with the shop's origin.
        /// </summary>
        [HttpGet("frameproxy")]
        public async Task<IActionResult> FrameProxy(string url)
        {
            if (!_features.StoriesActive)
            {
                return NotFound();
            }

            if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var target)
                || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
            {
                return BadRequest();
            }

            HttpResponseMessage response;
            try
            {
                response = await _httpClientFactory.CreateClient().GetAsync(target, HttpContext.RequestAborted);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return StatusCode(StatusCodes.Status502BadGateway);
            }

            using (response)
            {
                // The foreign page runs in a sandbox (an origin of its own), not with the shop's origin.
                Response.Headers["Content-Security-Policy"] = "sandbox allow-scripts allow-forms allow-popups";

                var contentType = response.Content.Headers.ContentType;
                if (contentType?.MediaType != null && contentType.MediaType != "text/html")
                {
                    return File(await response.Content.ReadAsByteArrayAsync(), contentType.ToString());
                }

                var html = await response.Content.ReadAsStringAsync();
                var baseTag = "<base href=\"" + System.Net.WebUtility.HtmlEncode(target.AbsoluteUri) + "\">";
                var head = HeadTag.Match(html);
                html = head.Success ? html.Insert(head.Index + head.Length, baseTag) : baseTag + html;

                return new ContentResult { StatusCode = (int)response.StatusCode, ContentType = "text/html; charset=utf-8", Content = html };
            }
        }
    }
}
