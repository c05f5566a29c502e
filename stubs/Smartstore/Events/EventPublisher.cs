// Stand-in for the host platform (Smartstore): the event publisher and the IConsumer contract of event consumers.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Data;
using Smartstore.Engine;

namespace Smartstore.Events
{
    /// <summary>
    /// Marks an event consumer: each public method named HandleEvent or HandleEventAsync whose first parameter
    /// accepts the published event is called; further parameters are resolved from the request's services
    /// (a CancellationToken gets the publisher's token).
    /// </summary>
    public interface IConsumer
    {
    }

    public interface IEventPublisher
    {
        Task PublishAsync<T>(T message, CancellationToken cancelToken = default) where T : class;
    }

    /// <summary>Finds the consumers in the host and module assemblies and calls them in turn, each created through DI.</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _services;
        private readonly StandInHostState _state;

        public EventPublisher(IServiceProvider services, StandInHostState state)
        {
            _services = services;
            _state = state;
        }

        public async Task PublishAsync<T>(T message, CancellationToken cancelToken = default) where T : class
        {
            ArgumentNullException.ThrowIfNull(message);

            var handlers = new[] { typeof(EventPublisher).Assembly }.Concat(_state.ModuleAssemblies).Distinct()
                .SelectMany(SmartDbContext.GetLoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IConsumer).IsAssignableFrom(t))
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => (m.Name == "HandleEvent" || m.Name == "HandleEventAsync")
                        && m.GetParameters() is { Length: > 0 } ps && ps[0].ParameterType.IsAssignableFrom(message.GetType()))
                    .Select(m => (Type: t, Method: m)));

            foreach (var (type, method) in handlers)
            {
                var consumer = ActivatorUtilities.CreateInstance(_services, type);
                var args = method.GetParameters()
                    .Select((p, i) => i == 0 ? message : p.ParameterType == typeof(CancellationToken) ? cancelToken : _services.GetRequiredService(p.ParameterType))
                    .ToArray();
                try
                {
                    if (method.Invoke(consumer, args) is Task task)
                        await task;
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }
    }
}
