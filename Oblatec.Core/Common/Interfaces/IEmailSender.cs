/*
 * Declares sending an email asynchronously to a user given by ID.
 */
using System.Threading.Tasks;

namespace Oblatec.Core.Common.Interfaces
{
    public interface IEmailSender
    {
        Task SendEmailAsync(string userID, string subject, string message);
    }
}
