/*
 * Holds the mail data passed between the email code and the address rules used to route it.
 * Addresses made of letters, digits or hyphens at the cloud-host domain are valid, and the same
 * with a dev- prefix are dev addresses.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatec.Core.Emails
{
	public class EmailObject
	{
		public string From;
		public string To;
		public string Subject;
		public string Body;
		/// <summary>
		/// Each tuple is a name and the raw bytes; for Inlines the name also carries the content
		/// type after a comma.
		/// </summary>
		public List<Tuple<string,byte[]>> Attachments;
        public List<Tuple<string, byte[]>> Inlines;
	}

    public static class EmailParsing
    {
        private static Regex regExpOblatecCloud = new Regex(@"^([a-zA-Z0-9-]+)@cloudhost\.example$");
        private static Regex regExpDevOblatecCloud = new Regex(@"^dev-[a-zA-Z0-9-]+@cloudhost\.example$");
        public static string GetEndpoint(string address)
        {
            if (address is null) return null;
            var match = regExpOblatecCloud.Match(address);
            // The captured local part becomes the subdomain of the endpoint, whose path is
            // api/email; any address outside the pattern gives null.
            if (match.Success) return "https://" + match.Groups[1].Value + ".cloudhost.example/api/email";
            return null;
        }

        public static string CreateJSON(EmailObject email)
        {
            if (email is null || email.From is null || email.Subject is null || email.Body is null) return null;
			// Produces compact JSON with the auth value plus from, subject and body, the same
			// fields CreateFromMultipartForm requires in mailData; To and the attachments are not
			// included.
			return JObject.FromObject(new {auth = "MAIL_AUTH_TOKEN", from = email.From, subject = email.Subject, body = email.Body}).ToString(Formatting.None);
		}

        public static bool IsDevAddress(string address)
        {
            if (address is null) return false;
            return regExpDevOblatecCloud.IsMatch(address);
        }

        public static bool IsValidAddress(string address)
        {
            if (address is null) return false;
            return regExpOblatecCloud.IsMatch(address);
        }
	}
}
