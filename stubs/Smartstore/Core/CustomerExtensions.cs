// Stand-in for the host platform (Smartstore): customer role checks.
using Smartstore.Core.Identity;

namespace Smartstore.Core
{
    public static class CustomerExtensions
    {
        public static bool IsAdmin(this Customer customer)
            => customer != null && customer.IsAdminAccount && customer.Active && !customer.Deleted;

        public static bool IsGuest(this Customer customer)
            => customer != null && !customer.IsAdminAccount && !customer.IsSystemAccount;
    }
}
