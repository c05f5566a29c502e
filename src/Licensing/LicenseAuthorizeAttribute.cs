using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.Licensing;

namespace QUALARA.EasyCreator.Licensing
{
    /// <summary>
    /// Lets an action run only with an operational licence and, when set, the named permission;
    /// otherwise the request is answered with 403.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class LicenseAuthorizeAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public string Permission { get; set; }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var services = context.HttpContext.RequestServices;

            // A thrown licence check reads as not operational, as in EasyCreatorFeatures.
            bool licensed;
            try { licensed = services.GetRequiredService<IQualaraLicenseService>().IsOperational(); } catch { licensed = false; }

            if (!licensed || (Permission.HasValue() && !await services.GetRequiredService<IPermissionService>().AuthorizeAsync(Permission)))
            {
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }

    /// <summary>Permission names the module checks.</summary>
    public static class LicensingPermissions
    {
        public static class Stories
        {
            public const string Read = "qualara.easycreator.stories.read";
        }
    }
}
