// Stand-in for the host platform (Smartstore): UseDbFactory(b => b.AddModelAssembly(...)) and the options extension carrying model assemblies.
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Smartstore.Data.Providers
{
    public class DbFactoryBuilder
    {
        internal List<Assembly> ModelAssemblies { get; } = new();

        /// <summary>Adds every non-abstract BaseEntity type of the assembly to the model of the context.</summary>
        public DbFactoryBuilder AddModelAssembly(Assembly assembly)
        {
            Guard.NotNull(assembly, nameof(assembly));
            if (!ModelAssemblies.Contains(assembly))
                ModelAssemblies.Add(assembly);
            return this;
        }

        public DbFactoryBuilder AddModelAssemblies(IEnumerable<Assembly> assemblies)
        {
            foreach (var a in assemblies)
                AddModelAssembly(a);
            return this;
        }
    }

    public static class DbContextOptionsBuilderExtensions
    {
        /// <summary>
        /// This stub only collects model assemblies into the options extension and configures no
        /// database provider or connection string, unlike Smartstore, whose UseDbFactory also sets
        /// up the configured data provider and connection.
        /// </summary>
        public static DbContextOptionsBuilder UseDbFactory(this DbContextOptionsBuilder builder, Action<DbFactoryBuilder> configure)
        {
            Guard.NotNull(builder, nameof(builder));

            var existing = builder.Options.FindExtension<StandInDbOptionsExtension>() ?? new StandInDbOptionsExtension();
            var factoryBuilder = new DbFactoryBuilder();
            factoryBuilder.AddModelAssemblies(existing.ModelAssemblies);
            configure?.Invoke(factoryBuilder);

            ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(
                existing.WithModelAssemblies(factoryBuilder.ModelAssemblies));
            return builder;
        }

        /// <summary>Stand-in plumbing: remembers the (scoped) application service provider, used to create save hooks.</summary>
        public static DbContextOptionsBuilder UseStandInServices(this DbContextOptionsBuilder builder, IServiceProvider services)
        {
            var existing = builder.Options.FindExtension<StandInDbOptionsExtension>() ?? new StandInDbOptionsExtension();
            ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(existing.WithServices(services));
            return builder;
        }
    }

    /// <summary>Options extension of the stand-in: the model assemblies and the service provider of the current scope.</summary>
    public sealed class StandInDbOptionsExtension : IDbContextOptionsExtension
    {
        private DbContextOptionsExtensionInfo _info;

        public StandInDbOptionsExtension()
        {
        }

        private StandInDbOptionsExtension(StandInDbOptionsExtension copyFrom)
        {
            ModelAssemblies = copyFrom.ModelAssemblies;
            Services = copyFrom.Services;
        }

        public IReadOnlyList<Assembly> ModelAssemblies { get; private set; } = Array.Empty<Assembly>();

        public IServiceProvider Services { get; private set; }

        /// <summary>Identifies the model: the names of the model assemblies.</summary>
        public string ModelKey => string.Join("|", ModelAssemblies.Select(a => a.FullName).OrderBy(x => x, StringComparer.Ordinal));

        public StandInDbOptionsExtension WithModelAssemblies(IEnumerable<Assembly> assemblies)
            => new(this) { ModelAssemblies = assemblies.Distinct().ToArray() };

        public StandInDbOptionsExtension WithServices(IServiceProvider services)
            => new(this) { Services = services };

        public DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

        public void ApplyServices(IServiceCollection services)
        {
        }

        public void Validate(IDbContextOptions options)
        {
        }

        private sealed class ExtensionInfo : DbContextOptionsExtensionInfo
        {
            public ExtensionInfo(IDbContextOptionsExtension extension) : base(extension)
            {
            }

            public override bool IsDatabaseProvider => false;

            public override string LogFragment => string.Empty;

            // The internal EF service provider does not depend on this extension.
            public override int GetServiceProviderHashCode() => 0;

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
            }
        }
    }
}
