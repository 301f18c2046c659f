using Microsoft.AspNetCore.Identity;

namespace Oblatec.Infrastructure.Identity
{
    /// <summary>
    /// The sign-in account of a user, found by the user's e-mail.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
    }
}
