/*
 * Extends the app manifest with record fields: identifier, app type, enabled flag, hash and URL.
 */
using Oblatec.Modules.DataUpload;

namespace Oblatec.Modules.Apps.Models
{
    public class AppJson : GenAppJson
    {
        public string ID { get; set; }
        public string AppType { get; set; }
        public bool IsEnabled { get; set; }
        public string Hash { get; set;}
        public string Url { get; set; }
    }
}
