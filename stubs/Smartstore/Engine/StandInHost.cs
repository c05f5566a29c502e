// Stand-in for the host platform (Smartstore): the engine bootstrap that loads modules, registers host services and installs on first start.
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Smartstore.Core;
using Smartstore.Core.Catalog;
using Smartstore.Core.Configuration;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Core.Seo.Routing;
using Smartstore.Data;
using Smartstore.Data.Providers;
using Smartstore.Engine.Builders;
using Smartstore.Engine.Modularity;
using Smartstore.IO;
using Smartstore.Scheduling;
using Smartstore.Web;

namespace Smartstore.Engine
{
    /// <summary>
    /// Bootstrap of the stand-in host:
    /// <code>
    /// var b = WebApplication.CreateBuilder(args);
    /// b.AddSmartstoreStandIn(typeof(QUALARA.EasyCreator.Module).Assembly);
    /// var app = b.Build();
    /// await app.UseSmartstoreStandInAsync();
    /// app.Run();
    /// </code>
    /// Configuration: StandIn:AppData (default &lt;ContentRoot&gt;/App_Data; database &lt;AppData&gt;/smartstore.db), StandIn:StoreUrl.
    /// Modules: &lt;AppContext.BaseDirectory&gt;/Modules/&lt;Name&gt;/module.json.
    /// </summary>
    public static class StandInHost
    {
        /// <summary>File in App_Data that marks a finished first-start install.</summary>
        public const string InstalledMarkerFile = "standin.installed";

        public const string AdminRole = "Administrators";

        public static WebApplicationBuilder AddSmartstoreStandIn(this WebApplicationBuilder builder, params Assembly[] moduleAssemblies)
        {
            Guard.NotNull(builder, nameof(builder));
            moduleAssemblies ??= Array.Empty<Assembly>();

            var services = builder.Services;
            var config = builder.Configuration;

            // The database is always a SQLite file named smartstore.db in this folder. Smartstore
            // itself takes the data provider and connection string from the data settings that its
            // installer writes.
            var appDataPath = config["StandIn:AppData"].NullEmpty() ?? Path.Combine(builder.Environment.ContentRootPath, "App_Data");
            var appData = new LocalFileSystem(appDataPath);
            var installed = appData.FileExists(InstalledMarkerFile);

            var catalog = new ModuleCatalog(LoadModuleDescriptors(moduleAssemblies, installed));
            var appContext = new StandInApplicationContext(config, appData, catalog);
            var connectionString = new SqliteConnectionStringBuilder { DataSource = appData.MapPath("smartstore.db") }.ToString();

            var state = new StandInHostState(connectionString, moduleAssemblies, catalog);
            services.AddSingleton(state);
            services.AddSingleton<IApplicationContext>(appContext);
            services.AddSingleton<IModuleCatalog>(catalog);
            services.AddHttpContextAccessor();
            services.AddAuthorization();

            // Database: one options build per scope, applying every IDbContextConfigurationSource<SmartDbContext>.
            services.AddDbContextFactory<SmartDbContext>((sp, o) =>
            {
                o.UseSqlite(connectionString);
                o.UseStandInServices(sp);
                foreach (var source in sp.GetServices<IDbContextConfigurationSource<SmartDbContext>>())
                    source.Configure(sp, o);
            }, ServiceLifetime.Scoped);
            services.TryAddScoped(sp => sp.GetRequiredService<IDbContextFactory<SmartDbContext>>().CreateDbContext());

            services.AddScoped<ISettingFactory, SettingFactory>();
            services.AddScoped<ITaskStore, DbTaskStore>();
            services.AddSingleton<ITaskExecutor, Scheduling.TaskExecutor>();

            StandInCoreServices.Add(services);
            StandInWeb.Add(services, moduleAssemblies);
            StandInMedia.Add(services);
            StandInCatalog.Add(services);

            // Every ISettings class of the host and the modules, resolved through the settings factory (store 0).
            foreach (var settingsType in new[] { typeof(StandInHost).Assembly }.Concat(moduleAssemblies).Distinct()
                .SelectMany(SmartDbContext.GetLoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(ISettings).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
            {
                // Settings are loaded only for store 0, and the call blocks on the async load.
                // Smartstore resolves an ISettings class for the current store.
                services.TryAddScoped(settingsType, sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync(settingsType).GetAwaiter().GetResult());
            }

            // Module starters: Matches -> ConfigureServices now, MapRoutes when the app is built.
            foreach (var starter in moduleAssemblies
                .SelectMany(SmartDbContext.GetLoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(StarterBase).IsAssignableFrom(t))
                .Select(t => (StarterBase)Activator.CreateInstance(t, nonPublic: true))
                .OrderBy(s => s.Order))
            {
                // Module starters only get ConfigureServices here and MapRoutes when the app is
                // built. Smartstore also calls a starter's ConfigureContainer and BuildPipeline,
                // and this host never does.
                if (starter.Matches(appContext))
                {
                    starter.ConfigureServices(services, appContext);
                    state.Starters.Add(starter);
                }
            }

            return builder;
        }

        public static async Task UseSmartstoreStandInAsync(this WebApplication app)
        {
            Guard.NotNull(app, nameof(app));

            var state = app.Services.GetRequiredService<StandInHostState>();
            var appContext = app.Services.GetRequiredService<IApplicationContext>();
            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Smartstore.StandInHost");
            var firstStart = !appContext.AppDataRoot.FileExists(InstalledMarkerFile);

            // The host installs itself on first start, with none of the installation wizard that
            // Smartstore shows for an uninstalled database. The marker file is written only after
            // seeding, the module installs and the configured settings have all finished, so a
            // start that fails partway runs the install again next time.
            if (firstStart)
            {
                logger.LogInformation("First start: installing the stand-in shop into {Db}.", state.ConnectionString);
                await CreateHostTablesAsync(state.ConnectionString);
            }

            RunModuleMigrations(state.ConnectionString, state.ModuleAssemblies, app.Services.GetRequiredService<ILoggerFactory>());

            if (firstStart)
            {
                await using (var scope = app.Services.CreateAsyncScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<SmartDbContext>();
                    await StandInCoreServices.SeedAsync(db, app.Configuration);
                    await StandInCatalog.SeedAsync(db);
                }

                foreach (var descriptor in state.Catalog.Descriptors.Where(d => d.Assembly != null))
                {
                    await InstallModuleAsync(app.Services, appContext, descriptor, logger);
                }

                await ApplyConfiguredSettingsAsync(app);
                appContext.AppDataRoot.WriteAllText(InstalledMarkerFile, DateTime.UtcNow.ToString("o"));
            }

            // Static files of the modules: <PhysicalPath>/wwwroot at /Modules/<SystemName>.
            foreach (var descriptor in state.Catalog.Descriptors)
            {
                var wwwroot = Path.Combine(descriptor.PhysicalPath ?? string.Empty, "wwwroot");
                if (descriptor.PhysicalPath != null && Directory.Exists(wwwroot))
                {
                    app.UseStaticFiles(new StaticFileOptions
                    {
                        FileProvider = new PhysicalFileProvider(wwwroot),
                        RequestPath = "/Modules/" + descriptor.SystemName
                    });
                }
            }

            // Module routes: ordered; routes with a negative order are mapped before the host's own routes.
            var routing = new EndpointRoutingBuilder(appContext);
            foreach (var starter in state.Starters)
                starter.MapRoutes(routing);
            var registrations = routing.Registrations.ToList();

            foreach (var r in registrations.Where(r => r.Order < 0))
                r.Build(app);

            StandInWeb.Use(app);
            StandInMedia.Use(app);

            foreach (var r in registrations.Where(r => r.Order >= 0))
                r.Build(app);

            MapTaskEndpoints(app);

            // Last: the slug routers' named routes (URL generation) and the catch-all "{**SeName}" slug lookup.
            SlugRouteTransformer.MapDynamicRoute(app);
        }

        /// <summary>
        /// Writes the setting rows named in the configuration section StandIn:Settings
        /// ("TypeName.Property": value), so a host's settings file can preset module settings.
        /// </summary>
        private static async Task ApplyConfiguredSettingsAsync(WebApplication app)
        {
            var entries = app.Configuration.GetSection("StandIn:Settings").GetChildren().ToList();
            if (entries.Count == 0) return;

            await using var scope = app.Services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<SmartDbContext>();
            foreach (var entry in entries)
            {
                var row = await db.Settings.FirstOrDefaultAsync(x => x.Name == entry.Key && x.StoreId == 0);
                if (row == null)
                    db.Settings.Add(row = new Setting { Name = entry.Key, StoreId = 0 });
                row.Value = entry.Value;
            }
            await db.SaveChangesAsync();
        }

        /// <summary>Creates, through DI, the module's ModuleBase subclass and calls InstallAsync.</summary>
        private static async Task InstallModuleAsync(IServiceProvider root, IApplicationContext appContext, ModuleDescriptor descriptor, ILogger logger)
        {
            var moduleType = SmartDbContext.GetLoadableTypes(descriptor.Assembly)
                .FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(ModuleBase).IsAssignableFrom(t));

            if (moduleType != null)
            {
                await using var scope = root.CreateAsyncScope();
                var sp = scope.ServiceProvider;
                var module = (ModuleBase)ActivatorUtilities.CreateInstance(sp, moduleType);
                module.Descriptor = descriptor;
                module.Services = sp;

                var db = sp.GetRequiredService<SmartDbContext>();
                var master = await db.Languages.AsNoTracking().OrderBy(x => x.DisplayOrder).ThenBy(x => x.Id).FirstOrDefaultAsync();

                await module.InstallAsync(new ModuleInstallationContext
                {
                    ApplicationContext = appContext,
                    Services = sp,
                    ModuleDescriptor = descriptor,
                    Culture = master?.LanguageCulture ?? "en-US",
                    SeedSampleData = false,
                    Logger = logger
                });
                logger.LogInformation("Module {Module} installed.", descriptor.SystemName);
            }

            descriptor.IsInstalled = true;
        }

        /// <summary>Creates the host's tables from a model that holds the Smartstore assembly only (no module entities).</summary>
        private static async Task CreateHostTablesAsync(string connectionString)
        {
            var options = new DbContextOptionsBuilder<SmartDbContext>().UseSqlite(connectionString).Options;
            await using var db = new SmartDbContext(options);
            var creator = db.GetService<IRelationalDatabaseCreator>();
            if (!await creator.ExistsAsync())
                await creator.CreateAsync();
            if (!await creator.HasTablesAsync())
                await creator.CreateTablesAsync();
        }

        /// <summary>Runs the modules' FluentMigrator migrations (version order) through the SQLite runner; applied versions are skipped.</summary>
        private static void RunModuleMigrations(string connectionString, IReadOnlyList<Assembly> assemblies, ILoggerFactory loggerFactory)
        {
            var migrationTypes = assemblies
                .SelectMany(SmartDbContext.GetLoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IMigration).IsAssignableFrom(t) && t.GetCustomAttribute<MigrationAttribute>(true) != null)
                .ToList();
            if (migrationTypes.Count == 0)
                return;

            var services = new ServiceCollection();
            // Only warnings and errors of the runner go to the app's log.
            services.AddSingleton<ILoggerFactory>(new FilteredLoggerFactory(loggerFactory, LogLevel.Warning));
            services.AddLogging();
            services
                .AddFluentMigratorCore()
                .ConfigureRunner(r => r
                    .AddSQLite()
                    .WithGlobalConnectionString(connectionString)
                    .ScanIn(assemblies.ToArray()).For.Migrations());
            // The runner scans exported types only; module migrations are usually internal.
            services.AddSingleton<IMigrationSourceItem>(new TypeListMigrationSourceItem(migrationTypes.Where(t => !t.IsVisible).ToList()));

            using var provider = services.BuildServiceProvider(false);
            using var scope = provider.CreateScope();
            scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
        }

        private static void MapTaskEndpoints(WebApplication app)
        {
            var adminOnly = new AuthorizationPolicyBuilder().RequireRole(AdminRole).Build();

            // Run now: runs the task's ITask in a new scope; stores LastStartUtc / LastEndUtc / LastError.
            app.MapPost("/admin/scheduletask/runjob/{id:int}", async (int id, ITaskExecutor executor) =>
            {
                var task = await executor.RunAsync(id);
                if (task == null)
                    return Results.NotFound();

                return Results.Json(new
                {
                    id = task.Id,
                    name = task.Name,
                    success = task.LastError == null,
                    lastStartUtc = task.LastStartUtc,
                    lastEndUtc = task.LastEndUtc,
                    lastError = task.LastError,
                    nextRunUtc = task.NextRunUtc
                });
            }).RequireAuthorization(adminOnly);

            app.MapGet("/admin/scheduletask/list", async (ITaskStore store) =>
            {
                var tasks = await store.GetAllTasksAsync();
                return Results.Json(tasks.Select(t => new
                {
                    id = t.Id, name = t.Name, type = t.Type, cronExpression = t.CronExpression, enabled = t.Enabled,
                    lastStartUtc = t.LastStartUtc, lastEndUtc = t.LastEndUtc, lastError = t.LastError, nextRunUtc = t.NextRunUtc
                }));
            }).RequireAuthorization(adminOnly);
        }

        /// <summary>Reads &lt;BaseDirectory&gt;/Modules/*/module.json (and &lt;BaseDirectory&gt;/module.json) and pairs them with the given assemblies by SystemName.</summary>
        private static List<ModuleDescriptor> LoadModuleDescriptors(Assembly[] moduleAssemblies, bool installed)
        {
            var baseDir = AppContext.BaseDirectory;
            var files = new List<string>();
            var modulesDir = Path.Combine(baseDir, "Modules");
            if (Directory.Exists(modulesDir))
                files.AddRange(Directory.GetDirectories(modulesDir).Select(d => Path.Combine(d, "module.json")).Where(File.Exists));
            if (File.Exists(Path.Combine(baseDir, "module.json")))
                files.Add(Path.Combine(baseDir, "module.json"));

            var result = new List<ModuleDescriptor>();
            foreach (var file in files)
            {
                var d = ModuleDescriptor.FromJsonFile(file);
                if (d.SystemName.IsEmpty() || result.Any(x => x.SystemName.EqualsNoCase(d.SystemName)))
                    continue;
                d.Assembly = moduleAssemblies.FirstOrDefault(a => a.GetName().Name.EqualsNoCase(d.SystemName));
                d.IsInstalled = installed && d.Assembly != null;
                result.Add(d);
            }

            // A module assembly without module.json still gets a descriptor (its expected folder as PhysicalPath).
            foreach (var asm in moduleAssemblies.Where(a => !result.Any(d => d.Assembly == a)))
            {
                var name = asm.GetName().Name;
                result.Add(new ModuleDescriptor
                {
                    SystemName = name,
                    FriendlyName = name,
                    Version = asm.GetName().Version?.ToString(),
                    PhysicalPath = Path.Combine(modulesDir, name),
                    Assembly = asm,
                    IsInstalled = installed
                });
            }

            return result;
        }

        private sealed class FilteredLoggerFactory : ILoggerFactory
        {
            private readonly ILoggerFactory _inner;
            private readonly LogLevel _min;
            public FilteredLoggerFactory(ILoggerFactory inner, LogLevel min) { _inner = inner; _min = min; }
            public ILogger CreateLogger(string categoryName) => new FilteredLogger(_inner.CreateLogger(categoryName), _min);
            public void AddProvider(ILoggerProvider provider) { }
            public void Dispose() { }
        }

        private sealed class FilteredLogger : ILogger
        {
            private readonly ILogger _inner;
            private readonly LogLevel _min;
            public FilteredLogger(ILogger inner, LogLevel min) { _inner = inner; _min = min; }
            public IDisposable BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);
            public bool IsEnabled(LogLevel logLevel) => logLevel >= _min && _inner.IsEnabled(logLevel);
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (IsEnabled(logLevel))
                    _inner.Log(logLevel, eventId, state, exception, formatter);
            }
        }

        private sealed class TypeListMigrationSourceItem : IMigrationSourceItem
        {
            public TypeListMigrationSourceItem(IReadOnlyList<Type> types) => MigrationTypeCandidates = types;
            public IEnumerable<Type> MigrationTypeCandidates { get; }
        }
    }

    /// <summary>State shared between AddSmartstoreStandIn and UseSmartstoreStandInAsync.</summary>
    public sealed class StandInHostState
    {
        internal StandInHostState(string connectionString, IReadOnlyList<Assembly> moduleAssemblies, ModuleCatalog catalog)
        {
            ConnectionString = connectionString;
            ModuleAssemblies = moduleAssemblies;
            Catalog = catalog;
        }

        public string ConnectionString { get; }
        public IReadOnlyList<Assembly> ModuleAssemblies { get; }
        internal ModuleCatalog Catalog { get; }
        internal List<StarterBase> Starters { get; } = new();
    }
}
