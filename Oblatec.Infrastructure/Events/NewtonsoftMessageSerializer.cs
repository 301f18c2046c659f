using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Rebus.Messages;
using Rebus.Serialization;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Infrastructure.Events
{
    /// <summary>
    /// Events travel as Newtonsoft JSON with their types, so an entity keeps its class and its
    /// Newtonsoft-typed members (JRaw) on the way to its handler.
    /// </summary>
    public class NewtonsoftMessageSerializer : ISerializer
    {
        private const string CONTENT_TYPE = "application/json;charset=utf-8";
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

        public System.Threading.Tasks.Task<TransportMessage> Serialize(Message message)
        {
            var headers = new Dictionary<string, string>(message.Headers) { [Headers.ContentType] = CONTENT_TYPE };
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message.Body, _settings));
            return Task.FromResult(new TransportMessage(headers, body));
        }

        public System.Threading.Tasks.Task<Message> Deserialize(TransportMessage transportMessage)
        {
            var body = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(transportMessage.Body), _settings);
            return Task.FromResult(new Message(new Dictionary<string, string>(transportMessage.Headers), body));
        }
    }
}
