// Stand-in for the host platform (Smartstore): the application context (install state, module catalog, App_Data).
using Microsoft.Extensions.Configuration;
using Smartstore.Engine.Modularity;
using Smartstore.IO;

namespace Smartstore.Engine
{
    public interface IApplicationContext
    {
        /// <summary>The shop is installed. The stand-in installs the shop itself before the first request, so this is true.</summary>
        bool IsInstalled { get; }

        IModuleCatalog ModuleCatalog { get; }

        /// <summary>The App_Data folder.</summary>
        IFileSystem AppDataRoot { get; }

        IConfiguration Configuration { get; }

        /// <summary>A writable temp folder under App_Data (created on demand).</summary>
        IDirectory GetTenantTempDirectory();
    }

    public class StandInApplicationContext : IApplicationContext
    {
        public StandInApplicationContext(IConfiguration configuration, IFileSystem appDataRoot, IModuleCatalog moduleCatalog)
        {
            Configuration = configuration;
            AppDataRoot = appDataRoot;
            ModuleCatalog = moduleCatalog;
        }

        public bool IsInstalled { get; set; } = true;
        public IModuleCatalog ModuleCatalog { get; }
        public IFileSystem AppDataRoot { get; }
        public IConfiguration Configuration { get; }

        public IDirectory GetTenantTempDirectory()
            => new LocalDirectory(AppDataRoot.MapPath("Tenants/Default/_temp")).Create();
    }
}
