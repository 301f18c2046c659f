/*
 * Shapes an entity-set response for Json.NET: only "@odata.context" and "value" are serialized,
 * and Hostname and Name exist only to build the context URL.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Oblatec.Core.DataAccess.OData
{
    /// <summary>
    /// Implements the payload specified in section 2.4.20.1.2 :https://docs.oasis-open.org/odata/odata-json-format/v4.0/odata-json-format-v4.0.html#sec__Entity-Set
    /// </summary>
    public class ODataSetPayload
    {
        [JsonIgnore]
        public string Hostname { get; set; }

        [JsonIgnore]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "@odata.context")]
        public string ODataContext => Hostname + "/odata/$metadata" + (string.IsNullOrEmpty(Name) ? "" : "#" + Name);

        [JsonProperty(PropertyName = "value")]
        public IEnumerable<Dictionary<string, object>> Value { get; set; }

    }
}
