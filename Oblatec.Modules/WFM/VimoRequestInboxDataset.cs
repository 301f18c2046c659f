/*
 * Carries a list of requests together with lists of payload entities keyed by string.
 */
using System.Collections.Generic;
using Oblatec.Core.DataAccess;

namespace Oblatec.Modules.WFM
{
    public class VimoRequestInboxDataset
    {
        public List<Request>              Requests  { get; set; }
        public Dictionary<string, List<object>> PayloadEntities { get; set; }
    }
}
