// Stand-in for the host platform (Smartstore): a DI-registered contributor to the options of a DbContext.
using Microsoft.EntityFrameworkCore;

namespace Smartstore.Data
{
    /// <summary>Every registration for TContext is applied when the options of TContext are built.</summary>
    public interface IDbContextConfigurationSource<TContext> where TContext : DbContext
    {
        void Configure(IServiceProvider services, DbContextOptionsBuilder builder);
    }
}
