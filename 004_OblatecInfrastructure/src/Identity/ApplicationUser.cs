using Microsoft.AspNetCore.Identity;

namespace Oblatec.Infrastructure.Identity
{
    /// <summary>
    /// The sign-in account of a user; its ID is the user's ID.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
    }
}
