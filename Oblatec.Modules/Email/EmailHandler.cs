/*
 * Files an incoming email as a message. The sender must match a user, who becomes the current
 * user. The body goes into the thread whose ID is found in its text, or else into a new thread
 * tied to an entity named in the text or, failing that, to the sender. The raw body, the
 * attachments and the inline parts are then stored as files on that message.
 */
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
        private readonly EmailManager _emailManager;
        private readonly ICurrentUserAccessor _currentUserAccessor;
        public EmailHandler(EmailManager emailManager, ICurrentUserAccessor currentUserAccessor)
        {
            _emailManager = emailManager;
            _currentUserAccessor = currentUserAccessor;
        }


        /// <summary>
        /// Returns false for a null mail or when no message could be added, and throws when the
        /// sender matches no user; otherwise returns true.
        /// </summary>
        public bool HandleEmail(EmailObject mail)
        {
            if (mail == null) return false;
            User user = _emailManager.FindUser(mail.From);
            if (user == null)
            {
                throw new UserMessageException(ErrorCode.NO_ACCESS, "Mail could not be matched to any user");
            }
            _currentUserAccessor.CurrentUser = new CurrentUser(user, null);
            // The plain-text form is only searched for a thread ID and an entity, while the HTML
            // form is what the message stores.
            string parsedBody = _emailManager.HtmlToPlaintext(mail.Body);
            string htmlBody = _emailManager.ParseHtml(mail.Body);
            string id = _emailManager.ExtractThreadID(parsedBody);
            MessageThread thread = _emailManager.FindMessageThread(id);
            if(thread == null)
            {
                // With no entity, the new thread's subject is class "User" with the sender's ID;
                // with one, it is the entity's "eClass" value and its ID.
                DynamicEntity ent = _emailManager.FindEntity(parsedBody);
                if(ent == null)
                {
                    //start Generic Thread
                    thread = _emailManager.CreateThread(mail.Subject, "User", user.ID);
                }
                else
                {
                    //start Thread ent
                    string subjectClass = ent.Value<string>("eClass");
                    string subjectID = ent.ID;
                    thread = _emailManager.CreateThread(mail.Subject, subjectClass, subjectID);
                }
            }
            Message message = _emailManager.AddMessageToThread(htmlBody, user.ID, thread);
            if (message == null)
            {
                return false;
            }
            File rawFile =_emailManager.AddRawContentFile(mail.Body, message);
            if (mail.Attachments != null)
            {
                foreach (Tuple<string, byte[]> attachment in mail.Attachments)
                {
                    File file = _emailManager.AddFile(attachment.Item2, attachment.Item1, message,  "Attachment", MimeTypes.GetMimeType(attachment.Item1));
                }
            }
            if(mail.Inlines != null)
            {
                List<File> inlineFiles = new List<File>();
                foreach (Tuple<string, byte[]> inline in mail.Inlines)
                {
                    // Each inline key holds a file name and a media type joined by ", ", so
                    // "logo.png, image/png" gives "logo.png" and "image/png"; a key without that
                    // separator throws at index 1.
                    string fileName = inline.Item1.Split(", ")[0];
                    string fileType = inline.Item1.Split(", ")[1];
                    File file = _emailManager.AddFile(inline.Item2, fileName, message, "Inline", fileType);
                    inlineFiles.Add(file);
                }
                _emailManager.UpdateForInlines(message, inlineFiles);
            }
            return true;
        }
    }
}
