using Microsoft.AspNetCore.Identity;
using Oblatec.Core.Common.Interfaces;

namespace Oblatec.Infrastructure.Identity
{
    /// <summary>
    /// Signature codes and two-factor PINs on ASP.NET Core Identity's token providers: a PIN is a
    /// time-based code of the user's account (GetPIN), and a code is either such a PIN or the code
    /// of the authenticator app set up with GenerateSetupCode. Codes are checked for the current
    /// user unless a user is named.
    /// </summary>
    public class Authenticator : IAuthenticator
    {
        private readonly UserManager<ApplicationUser> _accounts;
        private readonly IOblatecUserManager _users;
        private readonly ICurrentUserAccessor _currentUserAccessor;

        public Authenticator(UserManager<ApplicationUser> accounts, IOblatecUserManager users, ICurrentUserAccessor currentUserAccessor)
        {
            _accounts = accounts;
            _users = users;
            _currentUserAccessor = currentUserAccessor;
        }

        /// <summary>
        /// A new authenticator key for the user's app, as its key and its otpauth URI.
        /// </summary>
        public object GenerateSetupCode(string userID, bool e2eRequest = false)
        {
            var account = Account(userID);
            _accounts.ResetAuthenticatorKeyAsync(account).GetAwaiter().GetResult();
            var key = _accounts.GetAuthenticatorKeyAsync(account).GetAwaiter().GetResult();
            return new { key, uri = $"otpauth://totp/Oblatec:{account.Email}?secret={key}&issuer=Oblatec&digits=6" };
        }

        public string GetPIN(string userID)
        {
            return _accounts.GenerateTwoFactorTokenAsync(Account(userID), TokenOptions.DefaultEmailProvider).GetAwaiter().GetResult();
        }

        public bool ValidateCode(string code)
        {
            var account = Account(_currentUserAccessor.CurrentUser.ID);
            return account != null && (ValidateTwoFactorPIN(code)
                || _accounts.VerifyTwoFactorTokenAsync(account, TokenOptions.DefaultAuthenticatorProvider, code).GetAwaiter().GetResult());
        }

        public bool ValidateTwoFactorPIN(string pin, string userID = null)
        {
            var account = Account(userID ?? _currentUserAccessor.CurrentUser.ID);
            return account != null && _accounts.VerifyTwoFactorTokenAsync(account, TokenOptions.DefaultEmailProvider, pin).GetAwaiter().GetResult();
        }

        private ApplicationUser Account(string userID)
        {
            var email = _users.Find(userID)?.Email;
            return email == null ? null : _accounts.FindByEmailAsync(email).GetAwaiter().GetResult();
        }
    }
}
