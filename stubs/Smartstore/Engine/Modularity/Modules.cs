// Stand-in for the host platform (Smartstore): module descriptors, the module catalog and the module base class.
using System.Reflection;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;

namespace Smartstore.Engine.Modularity
{
    public interface IModuleDescriptor
    {
        string SystemName { get; }
        string FriendlyName { get; }
        string Version { get; }
        /// <summary>The folder that holds module.json.</summary>
        string PhysicalPath { get; }
        Assembly Assembly { get; }
        bool IsInstalled { get; }
    }

    public class ModuleDescriptor : IModuleDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string PhysicalPath { get; set; }
        public Assembly Assembly { get; set; }
        public bool IsInstalled { get; set; }

        /// <summary>Reads a module.json file (SystemName, FriendlyName, Version, ...).</summary>
        public static ModuleDescriptor FromJsonFile(string path)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            string Str(string name) => json.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString();

            return new ModuleDescriptor
            {
                SystemName = Str("SystemName"),
                FriendlyName = Str("FriendlyName") ?? Str("SystemName"),
                Version = Str("Version"),
                Description = Str("Description"),
                Author = Str("Author"),
                PhysicalPath = Path.GetDirectoryName(Path.GetFullPath(path))
            };
        }
    }

    public interface IModuleCatalog
    {
        IEnumerable<IModuleDescriptor> Modules { get; }

        /// <summary>The module with that system name, or null. With installedOnly, only an installed module.</summary>
        IModuleDescriptor GetModuleByName(string name, bool installedOnly = false);

        IModuleDescriptor GetModuleByAssembly(Assembly assembly);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<ModuleDescriptor> _modules;

        public ModuleCatalog(IEnumerable<ModuleDescriptor> modules)
        {
            _modules = modules.ToList();
        }

        public IEnumerable<IModuleDescriptor> Modules => _modules;

        internal IReadOnlyList<ModuleDescriptor> Descriptors => _modules;

        public IModuleDescriptor GetModuleByName(string name, bool installedOnly = false)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            var module = _modules.FirstOrDefault(x => string.Equals(x.SystemName, name, StringComparison.OrdinalIgnoreCase));
            return module == null || (installedOnly && !module.IsInstalled) ? null : module;
        }

        public IModuleDescriptor GetModuleByAssembly(Assembly assembly)
            => _modules.FirstOrDefault(x => x.Assembly == assembly);
    }

    public interface IConfigurable
    {
        RouteInfo GetConfigurationRoute();
    }

    public class RouteInfo
    {
        public RouteInfo(string action, string controller, object routeValues)
            : this(action, controller, new RouteValueDictionary(routeValues))
        {
        }

        public RouteInfo(string action, string controller, RouteValueDictionary routeValues)
        {
            Action = action;
            Controller = controller;
            RouteValues = routeValues ?? new RouteValueDictionary();
        }

        public string Action { get; }
        public string Controller { get; }
        public RouteValueDictionary RouteValues { get; }
    }

    public class ModuleInstallationContext
    {
        public IApplicationContext ApplicationContext { get; init; }
        public IServiceProvider Services { get; init; }
        public IModuleDescriptor ModuleDescriptor { get; init; }
        /// <summary>Culture of the shop's master language (e.g. "en-US").</summary>
        public string Culture { get; init; }
        public bool SeedSampleData { get; init; }
        public ILogger Logger { get; init; }
    }

    /// <summary>
    /// Base of a module's main class. The host creates it through DI (constructor injection), sets
    /// <see cref="Descriptor"/> and <see cref="Services"/>, and calls InstallAsync on the first start.
    /// </summary>
    public abstract class ModuleBase
    {
        public IModuleDescriptor Descriptor { get; set; }

        /// <summary>Service provider of the scope the module was created in.</summary>
        public IServiceProvider Services { get; set; }

        public virtual Task InstallAsync(ModuleInstallationContext context) => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        /// <summary>
        /// Imports every &lt;PhysicalPath&gt;/Localization/resources.&lt;culture&gt;.xml into the language with that culture
        /// (LanguageCulture or UniqueSeoCode), and the master language's file into every language without its own file.
        /// </summary>
        protected async Task ImportLanguageResourcesAsync()
        {
            var dir = Path.Combine(Descriptor.PhysicalPath, "Localization");
            if (!Directory.Exists(dir))
                return;

            var files = Directory.GetFiles(dir, "resources.*.xml")
                .Select(f => (Path: f, Culture: Path.GetFileNameWithoutExtension(f).Substring("resources.".Length)))
                .ToList();
            if (files.Count == 0)
                return;

            var db = Services.GetRequiredService<SmartDbContext>();
            var localization = Services.GetRequiredService<ILocalizationService>();
            var languages = await db.Languages.AsNoTracking().OrderBy(x => x.DisplayOrder).ThenBy(x => x.Id).ToListAsync();
            if (languages.Count == 0)
                return;

            string FileFor(Language lang)
            {
                var exact = files.FirstOrDefault(f => f.Culture.EqualsNoCase(lang.LanguageCulture));
                if (exact.Path != null)
                    return exact.Path;
                var neutral = files.FirstOrDefault(f =>
                    f.Culture.EqualsNoCase(lang.UniqueSeoCode) || f.Culture.Split('-')[0].EqualsNoCase(lang.UniqueSeoCode));
                return neutral.Path;
            }

            var masterFile = FileFor(languages[0]) ?? files.FirstOrDefault(f => f.Culture.StartsWith("en", StringComparison.OrdinalIgnoreCase)).Path ?? files[0].Path;

            foreach (var language in languages)
            {
                await localization.ImportResourcesFromXmlAsync(language, FileFor(language) ?? masterFile);
            }
        }

        /// <summary>Deletes the resources whose name starts with "Plugins.&lt;SystemName&gt;".</summary>
        protected Task DeleteLanguageResourcesAsync()
            => Services.GetRequiredService<ILocalizationService>().DeleteResourcesAsync("Plugins." + Descriptor.SystemName);

        /// <summary>Saves a new T (its defaults) unless settings of T are already stored. True when saved.</summary>
        protected async Task<bool> TrySaveSettingsAsync<T>() where T : ISettings, new()
        {
            var factory = Services.GetRequiredService<ISettingFactory>();
            if (await factory.SettingsExistAsync<T>())
                return false;
            await factory.SaveSettingsAsync(new T());
            return true;
        }

        protected async Task<bool> TrySaveSettingsAsync<T>(T settings) where T : ISettings, new()
        {
            var factory = Services.GetRequiredService<ISettingFactory>();
            if (await factory.SettingsExistAsync<T>())
                return false;
            await factory.SaveSettingsAsync(settings ?? new T());
            return true;
        }

        protected Task DeleteSettingsAsync<T>() where T : ISettings
            => Services.GetRequiredService<ISettingFactory>().DeleteSettingsAsync<T>();
    }
}
