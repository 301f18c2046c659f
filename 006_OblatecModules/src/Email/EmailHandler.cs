using System;
using System.Collections.Generic;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Settings;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.Emails;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Models;
using MimeKit;
using System.Net.Mail;
using HtmlAgilityPack;

namespace Oblatec.Modules.Email
{
    public class EmailHandler
    {
        private readonly EmailManager _eman;
        private readonly ICurrentUserAccessor _cua;
        public EmailHandler(EmailManager eman, ICurrentUserAccessor cua)
        {
            _eman = eman;
            _cua = cua;
        }


        public bool HandleEmail(EmailObject mail)
        {
            if (mail == null) return false;
            User user = _eman.FindUser(mail.From);
            if (user == null)
            {
                throw new UserMessageException(ErrorCode.NO_ACCESS, "Mail could not be matched to any user");
            }
            _cua.CurrentUser = new CurrentUser(user, null);
            string parsedBody = _eman.HtmlToPlaintext(mail.Body);
            string htmlBody = _eman.ParseHtml(mail.Body);
            string id = _eman.ExtractThreadID(parsedBody);
            MessageThread thread = _eman.FindMessageThread(id);
            if(thread == null)
            {
                DynamicEntity ent = _eman.FindEntity(parsedBody);
                if(ent == null)
                {
                    //start Generic Thread
                    thread = _eman.CreateThread(mail.Subject, "User", user.ID);
                }
                else
                {
                    //start Thread ent
                    string subjectClass = ent.Value<string>("eClass");
                    string subjectID = ent.ID;
                    thread = _eman.CreateThread(mail.Subject, subjectClass, subjectID);
                }
            }
            Message message = _eman.AddMessageToThread(htmlBody, user.ID, thread);
            if (message == null)
            {
                return false;
            }
            File rawFile =_eman.AddRawContentFile(mail.Body, message);
            if (mail.Attachments != null)
            {
                foreach (Tuple<string, byte[]> attachment in mail.Attachments)
                {
                    File file = _eman.AddFile(attachment.Item2, attachment.Item1, message,  "Attachment", MimeTypes.GetMimeType(attachment.Item1));
                }
            }
            if(mail.Inlines != null)
            {
                List<File> ilFiles = new List<File>();
                foreach (Tuple<string, byte[]> inline in mail.Inlines)
                {
                    string fileName = inline.Item1.Split(", ")[0];
                    string fileType = inline.Item1.Split(", ")[1];
                    File file = _eman.AddFile(inline.Item2, fileName, message, "Inline", fileType);
                    ilFiles.Add(file);
                }
                _eman.UpdateForInlines(message, ilFiles);
            }
            return true;
        }
    }
}
