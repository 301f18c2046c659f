/*
 * Plain property bag of string fields plus two lists of string IDs, which stay null unless a
 * caller assigns them.
 */
using System.Collections.Generic;

namespace Oblatec.Modules.Bavarian
{
    public class ApproveAndSignRequest
    {
        public string AuthenticatorCode { get; set; }
        public string ResultSetID { get; set; }
        public string Notes { get; set; }
        public List<string> FileIDs { get; set; }
        public List<string> MissingPdfsIDs { get; set; }
        public string SignatureType { get; set; }
    }
}
