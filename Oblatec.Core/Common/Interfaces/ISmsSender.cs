using Task = System.Threading.Tasks.Task;

namespace Oblatec.Core.Common.Interfaces
{
    /// <summary>
    /// Interface for SMS sender
    /// </summary>
    public interface ISmsSender
    {
        /// <summary>
        /// Send SMS Async.
        /// </summary>
        /// <param name="userID">user id</param>
        /// <param name="message">message</param>
        /// <returns>Task</returns>
        Task SendSmsAsync(string userID, string message);
    }
}
