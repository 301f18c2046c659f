/*
 * Property bag of five settable strings: approval ID, signature type, authenticator code, notes
 * and statement.
 */
namespace Oblatec.Modules.Bavarian
{
    public class ApprovalSignRequest
    {
       public string ApprovalID { get; set; }
        public string SignatureType { get; set; }
        public string AuthenticatorCode { get; set; }
        public string Notes { get; set; }
        public string Statement { get; set; }
    }
}
