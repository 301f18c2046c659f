/*
 * Builds an EmailObject from one of two sources: a multipart form post whose mailData JSON carries
 * the sender, subject, body and an auth value, or a parsed MIME message. Both store attachments
 * and inline parts as pairs of a name and bytes, where inline names join the file name and the
 * content type with a comma. Null input gives null in both cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;

namespace Oblatec.Core.Emails
{
	public static class EmailCreator
	{
		public static EmailObject CreateFromMultipartForm(IFormCollection form)
		{
			if (form is null) return null;
			// Checks run in order: missing mailData, then a wrong or missing auth value, then a
			// missing from, subject or body, each throwing a UserMessageException with its own
			// error code.
			if (!form.ContainsKey("mailData")) throw new UserMessageException(ErrorCode.INPUT_MISSING, "Missing mailData");
			string mailData = (string)form["mailData"];
            var mailDataJson = JObject.Parse(mailData);
			if (!mailDataJson.ContainsKey("auth") || mailDataJson.GetValue("auth").ToString() != "MAIL_AUTH_TOKEN") throw new UserMessageException(ErrorCode.NOT_AUTHORIZED, "Mail did not contain proper authentication fields");
			if (!(mailDataJson.ContainsKey("from") && mailDataJson.ContainsKey("subject")) || !mailDataJson.ContainsKey("body")) throw new UserMessageException(ErrorCode.INPUT_MISSING, "JSON object does not contain the proper fields");
			IFormFileCollection formFiles = form.Files;
			var attachments = new List<Tuple<string, byte[]>>();
			var inlines = new List<Tuple<string, byte[]>>();
			// Only files posted under the form field names "attachment" or "inline" are kept;
			// files under other names are read and then dropped.
			foreach (var f in formFiles)
			{
				var memoryStream = new MemoryStream();
				f.CopyTo(memoryStream);
				byte[] content = memoryStream.ToArray();
				if (f.Name == "attachment") attachments.Add(new Tuple<string, byte[]>(f.FileName, content));
				if (f.Name == "inline") inlines.Add(new Tuple<string, byte[]>($"{f.FileName}, {f.ContentType}", content));
			}
            // To is left unset for form input.
            var email = new EmailObject
            {
                Subject = mailDataJson.GetValue("subject").ToString(),
                From = mailDataJson.GetValue("from").ToString(),
                Body = mailDataJson.GetValue("body").ToString(),
                Attachments = attachments,
                Inlines = inlines,
            };
			return email;
		}
		public static EmailObject CreateFromMimeMessage(MimeMessage message)
		{
			if (message is null) return null;
			// HTML is preferred over plain text; a message with neither has an empty body.
			string bodyStr = (message.HtmlBody is null ? message.TextBody : message.HtmlBody) ?? "";
            // Backslashes are doubled and double quotes become single quotes, so a body a\b "x"
            // turns into a\\b 'x'.
            bodyStr = bodyStr.Replace(@"\", @"\\");
            bodyStr = bodyStr.Replace('"', '\'');
			List<Tuple<string, byte[]>> inlines = new List<Tuple<string, byte[]>>();
			if (message.Body.ContentType.MediaType == "multipart") {
				var bodyParts = message.BodyParts.ToList();
				foreach (MimeEntity p in bodyParts) {
                    // The first body part is the main body itself, so parts sharing its Content-Id
                    // are skipped rather than stored as inlines, as are attached messages, which
                    // are no MimePart.
                    if (p.ContentId == bodyParts[0].ContentId || !(p is MimePart)) continue;
					var memoryStream = new MemoryStream();
					(p as MimePart).Content.DecodeTo(memoryStream);
					string f = (p as MimePart).FileName;
					inlines.Add(new Tuple<string, byte[]>($"{f}, {p.ContentType.MimeType}", memoryStream.ToArray()));
					// References to the part, written as cid: plus its Content-Id, are replaced by
					// its file name, so the body names the stored inline.
					bodyStr = bodyStr.Replace($"cid:{p.ContentId}", f);
				}
			}
			// Only the first sender and the first To address are kept; an empty list gives an
			// empty string.
			string from = message.From.Count>0 ? message.From.Mailboxes.ToList()[0].Address : "";
			string to = message.To.Count>0 ? message.To.Mailboxes.ToList()[0].Address : "";
			var attachments = new List<Tuple<string, byte[]>>();
			foreach (var a in message.Attachments.ToList()) {
				using (var memoryStream = new MemoryStream())
                {
					string name;
					if (a is MimePart)
                    {
						name = ((MimePart) a).FileName;
						((MimePart)a).Content.DecodeTo(memoryStream);
					}
                    else
                    {
						// Attachments that are not MimeParts have no decodable content here and
						// are left out.
						continue;
					}
                    attachments.Add(new Tuple<string, byte[]>(name, memoryStream.ToArray()));
                }
			}
			EmailObject email = new EmailObject
			{
				From = from,
				To = to,
				Subject = message.Subject,
                Body = bodyStr,
                Attachments = attachments,
                Inlines = inlines,
			};
			return email;
		}
	}
}
