/*
 * Property bag of string fields, an HTML report string and a list of string IDs that stays null
 * unless assigned.
 */
using System.Collections.Generic;

namespace Oblatec.Modules.Bavarian
{
    public class PrepareReportRequest
    {
        public string ExperimentID { get; set; }
        public string ResultSetID { get; set; }
        public string Notes { get; set; }
        public List<string> FileIDs { get; set; }
        public string HtmlReport { get; set; }
    }
}
