// Stand-in for the host platform (Smartstore): permissions (admin: everything, others: nothing) and ACL checks.
using Smartstore.Core.Identity;
using Smartstore.Domain;

namespace Smartstore.Core.Security
{
    public interface IPermissionService
    {
        /// <summary>True when the customer (default: the current customer) is the admin; the stand-in has no roles beyond that.</summary>
        Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer = null);

        bool Authorize(string permissionSystemName, Customer customer = null);
    }

    public class PermissionService : IPermissionService
    {
        private readonly IWorkContext _workContext;

        public PermissionService(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        public bool Authorize(string permissionSystemName, Customer customer = null)
        {
            if (string.IsNullOrEmpty(permissionSystemName))
                return false;
            return (customer ?? _workContext.CurrentCustomer).IsAdmin();
        }

        public Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer = null)
            => Task.FromResult(Authorize(permissionSystemName, customer));
    }

    /// <summary>Marks an entity that can be limited to customer roles (SubjectToAcl).</summary>
    public interface IAclRestricted
    {
        bool SubjectToAcl { get; set; }
    }

    public interface IAclService
    {
        /// <summary>
        /// True unless the entity is IAclRestricted with SubjectToAcl and the customer (default: current) is not the admin.
        /// The stand-in has no customer roles, so an ACL-restricted entity is visible to the admin only.
        /// </summary>
        Task<bool> AuthorizeAsync(BaseEntity entity, Customer customer = null);
    }

    public class AclService : IAclService
    {
        private readonly IWorkContext _workContext;

        public AclService(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        public Task<bool> AuthorizeAsync(BaseEntity entity, Customer customer = null)
        {
            if (entity is not IAclRestricted { SubjectToAcl: true })
                return Task.FromResult(true);
            return Task.FromResult((customer ?? _workContext.CurrentCustomer).IsAdmin());
        }
    }
}
