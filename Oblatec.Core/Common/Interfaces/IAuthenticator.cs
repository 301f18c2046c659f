/*
 * Declares two-factor support: creating a setup object for a user, reading a user's PIN, and
 * validating codes and PINs.
 */
namespace Oblatec.Core.Common.Interfaces
{
    public interface IAuthenticator
    {
        object GenerateSetupCode(string userID, bool e2eRequest = false);
        string GetPIN(string userID);
        bool ValidateCode(string code);
        bool ValidateTwoFactorPIN(string pin, string userID = null);
    }
}
