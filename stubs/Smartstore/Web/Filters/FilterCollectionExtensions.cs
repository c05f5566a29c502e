// Stand-in for the host platform (Smartstore): conditional and endpoint-bound MVC filters resolved from DI.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Smartstore.Web.Filters
{
    public static class FilterCollectionExtensions
    {
        /// <summary>Adds <typeparamref name="TFilter"/> (created per request from DI) that runs only where <paramref name="condition"/> holds.</summary>
        public static ConditionalFilterDescriptor<TFilter> AddConditional<TFilter>(this FilterCollection filters, Func<ActionContext, bool> condition, int order = 0)
            where TFilter : class, IFilterMetadata
        {
            var descriptor = new ConditionalFilterDescriptor<TFilter>(order);
            descriptor.Conditions.Add(condition);
            filters.Add(descriptor);
            return descriptor;
        }

        /// <summary>Adds <typeparamref name="TFilter"/> for actions of controllers deriving from <typeparamref name="TController"/>.</summary>
        public static ConditionalFilterDescriptor<TFilter> AddEndpointFilter<TFilter, TController>(this FilterCollection filters, int order = 0)
            where TFilter : class, IFilterMetadata
            => filters.AddConditional<TFilter>(ctx => ctx.ControllerIs<TController>(), order);

        public static bool ControllerIs<T>(this ActionContext context)
            => context?.ActionDescriptor is ControllerActionDescriptor cad && typeof(T).IsAssignableFrom(cad.ControllerTypeInfo);

        public static bool IsAjaxRequest(this HttpRequest request)
            => string.Equals(request.Headers["X-Requested-With"], "XMLHttpRequest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filter factory added to MVC's global filters. It creates a fresh proxy per request; the proxy checks the
    /// conditions against the current context and forwards to a <typeparamref name="TFilter"/> resolved from the request services.
    /// </summary>
    public class ConditionalFilterDescriptor<TFilter> : IFilterFactory, IOrderedFilter
        where TFilter : class, IFilterMetadata
    {
        public ConditionalFilterDescriptor(int order) => Order = order;

        public List<Func<ActionContext, bool>> Conditions { get; } = new();
        public int Order { get; }
        public bool IsReusable => false;

        public ConditionalFilterDescriptor<TFilter> When(Func<ActionContext, bool> condition)
        {
            Conditions.Add(condition);
            return this;
        }

        public ConditionalFilterDescriptor<TFilter> WhenNonAjax()
            => When(ctx => !ctx.HttpContext.Request.IsAjaxRequest());

        public ConditionalFilterDescriptor<TFilter> WhenNonAjaxGet()
            => When(ctx => HttpMethods.IsGet(ctx.HttpContext.Request.Method) && !ctx.HttpContext.Request.IsAjaxRequest());

        public IFilterMetadata CreateInstance(IServiceProvider serviceProvider) => new Proxy(this, serviceProvider);

        private sealed class Proxy : IAsyncActionFilter, IAsyncResultFilter, IAsyncExceptionFilter, IOrderedFilter
        {
            private readonly ConditionalFilterDescriptor<TFilter> _descriptor;
            private readonly IServiceProvider _services;
            private bool? _matches;
            private TFilter _filter;

            public Proxy(ConditionalFilterDescriptor<TFilter> descriptor, IServiceProvider services)
            {
                _descriptor = descriptor;
                _services = services;
            }

            public int Order => _descriptor.Order;

            private TFilter GetFilter(ActionContext context)
            {
                _matches ??= _descriptor.Conditions.All(c => c(context));
                if (!_matches.Value)
                    return null;
                return _filter ??= (TFilter)ActivatorUtilities.GetServiceOrCreateInstance(context.HttpContext.RequestServices ?? _services, typeof(TFilter));
            }

            public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
            {
                var filter = GetFilter(context);
                if (filter is IAsyncActionFilter af)
                {
                    await af.OnActionExecutionAsync(context, next);
                }
                else if (filter is IActionFilter sf)
                {
                    sf.OnActionExecuting(context);
                    if (context.Result != null)
                        return;
                    sf.OnActionExecuted(await next());
                }
                else
                {
                    await next();
                }
            }

            public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
            {
                var filter = GetFilter(context);
                if (filter is IAsyncResultFilter af)
                {
                    await af.OnResultExecutionAsync(context, next);
                }
                else if (filter is IResultFilter sf)
                {
                    sf.OnResultExecuting(context);
                    if (context.Cancel)
                        return;
                    sf.OnResultExecuted(await next());
                }
                else
                {
                    await next();
                }
            }

            public async Task OnExceptionAsync(ExceptionContext context)
            {
                var filter = GetFilter(context);
                if (filter is IAsyncExceptionFilter af)
                    await af.OnExceptionAsync(context);
                else if (filter is IExceptionFilter sf)
                    sf.OnException(context);
            }
        }
    }
}
