/*
 * Lists the request statuses counted as active, including Sent and Received, which the submit and
 * mark-received services set.
 */
using System.Collections.Generic;

namespace Oblatec.Modules.WFM
{
    public class WFMConst
    {
        // Request states ----------------------------------

        public static List<string> ActiveStates = new List<string>
        {
            "Sent",
            "Received",
            "InProgress",
            "Reported"
        };
    }
}
