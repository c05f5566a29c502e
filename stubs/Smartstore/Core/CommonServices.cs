// Stand-in for the host platform (Smartstore): the bundle of common services (controller/view component "Services").
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Core.Stores;
using Smartstore.Engine;

namespace Smartstore.Core
{
    /// <summary>
    /// This stub exposes only these seven services; the platform's ICommonServices also offers
    /// others, such as the cache and the permission service.
    /// </summary>
    public interface ICommonServices
    {
        IServiceProvider Container { get; }
        IApplicationContext ApplicationContext { get; }
        IStoreContext StoreContext { get; }
        IWorkContext WorkContext { get; }
        SmartDbContext DbContext { get; }
        ILocalizationService Localization { get; }
        ISettingFactory Settings { get; }
    }

    public class CommonServices : ICommonServices
    {
        public CommonServices(IServiceProvider container)
        {
            Container = container;
        }

        public IServiceProvider Container { get; }
        public IApplicationContext ApplicationContext => Container.GetRequiredService<IApplicationContext>();
        public IStoreContext StoreContext => Container.GetRequiredService<IStoreContext>();
        public IWorkContext WorkContext => Container.GetRequiredService<IWorkContext>();
        public SmartDbContext DbContext => Container.GetRequiredService<SmartDbContext>();
        public ILocalizationService Localization => Container.GetRequiredService<ILocalizationService>();
        public ISettingFactory Settings => Container.GetRequiredService<ISettingFactory>();
    }
}
