// Stand-in for the SMS gateway, which cannot be had here: each message is written to the outbox
// folder (Oblatec:Sms:Outbox) as a file <time>-<user>.txt holding the phone number and the text.
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Oblatec.Core.Common.Interfaces;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Stubs.Sms
{
    public class OutboxSmsSender : ISmsSender
    {
        private readonly string _outbox;
        private readonly IOblatecUserManager _users;

        public OutboxSmsSender(IConfiguration configuration, IOblatecUserManager users)
        {
            _outbox = configuration["Oblatec:Sms:Outbox"] ?? "sms-outbox";
            _users = users;
        }

        public Task SendSmsAsync(string userID, string message)
        {
            Directory.CreateDirectory(_outbox);
            var file = Path.Combine(_outbox, DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + userID + ".txt");
            return File.WriteAllTextAsync(file, _users.Find(userID)?.Phone + "\n" + message);
        }
    }
}
