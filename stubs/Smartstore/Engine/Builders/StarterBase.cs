// Stand-in for the host platform (Smartstore): module starter base class and the ordered endpoint route builder.
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Smartstore.Engine.Builders
{
    /// <summary>Found in module assemblies and run by the host: Matches, then ConfigureServices, later MapRoutes.</summary>
    public abstract class StarterBase
    {
        protected StarterBase()
        {
        }

        public virtual int Order => 0;

        public virtual bool Matches(IApplicationContext appContext) => true;

        public virtual void ConfigureServices(IServiceCollection services, IApplicationContext appContext)
        {
        }

        public virtual void MapRoutes(EndpointRoutingBuilder builder)
        {
        }
    }

    /// <summary>Collects route registrations with an order; the host applies them to the app's endpoints, lowest order first.</summary>
    public class EndpointRoutingBuilder
    {
        private readonly List<(int Order, int Seq, Action<IEndpointRouteBuilder> Build)> _registrations = new();

        public EndpointRoutingBuilder(IApplicationContext appContext)
        {
            ApplicationContext = appContext;
        }

        public IApplicationContext ApplicationContext { get; }

        public void MapRoutes(int order, Action<IEndpointRouteBuilder> build)
        {
            Guard.NotNull(build, nameof(build));
            _registrations.Add((order, _registrations.Count, build));
        }

        public IEnumerable<(int Order, Action<IEndpointRouteBuilder> Build)> Registrations
            => _registrations.OrderBy(x => x.Order).ThenBy(x => x.Seq).Select(x => (x.Order, x.Build));
    }
}
