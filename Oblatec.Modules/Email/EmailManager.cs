/*
 * Turns incoming email content into message-thread records. It flattens or trims HTML bodies,
 * reads a thread marker or an entity reference from the body text, and writes threads, messages
 * and attached files. Each write method opens its own EF context from the data-access manager and
 * saves before returning, so a thread or message handed to a later call comes from an earlier
 * context. A message has to exist before files are attached, because each file takes the message's
 * ID as SubjectID and its CreatedBy. UpdateForInlines then rewrites image sources using the IDs of
 * files that are already stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Settings;
using Oblatec.Modules.Files;
using HtmlAgilityPack;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Text.RegularExpressions;

namespace Oblatec.Modules.Email
{
    public class EmailManager
    {
        readonly IDataAccessManager _dam;
        readonly Core.Common.Interfaces.IOblatecUserManager _users;
        readonly Core.DataAccess.Model.Datamodel _model;
        readonly OblatecSettings _settings;

        public EmailManager(IDataAccessManager dam, Core.Common.Interfaces.IOblatecUserManager users, Core.DataAccess.Model.Datamodel model, OblatecSettings settings )
        {
            _dam = dam;
            _users = users;
            _model = model;
            _settings = settings;
        }

        public Core.DataAccess.User FindUser(string mailaddress) 
        {
            return _users.Find(mailaddress);
        }

        /// <summary>
        /// Returns the body's inner HTML with script elements removed, so the result can be
        /// embedded in a page; when the parsed document has no body element, the input string is
        /// returned as given.
        /// </summary>
        public string ParseHtml(string html)
        {
            var document = new HtmlDocument();

            document.LoadHtml(html);
            // ToList copies the matches first, because removing nodes while enumerating
            // Descendants would change the sequence being walked.
            document.DocumentNode.Descendants()
                .Where(n => n.Name == "script")
                .ToList()
                .ForEach(n => n.Remove());

            var head = document.DocumentNode.SelectSingleNode("//head");
            var body = document.DocumentNode.SelectSingleNode("//body");

            if (body == null) return html;

            // The head's children (for example style or meta elements) are moved to the front of
            // the body, then the emptied head is dropped, so styling survives in the returned
            // fragment.
            if (head != null)
            {
                body.PrependChildren(head.ChildNodes);
                head.Remove();
            }

            return body.InnerHtml;
        }

        /// <summary>
        /// Builds plain text by joining every text node with a newline and then collapsing the
        /// blank lines; &amp;nbsp; is deleted outright rather than turned into a space, and a
        /// document without a body comes back unchanged.
        /// </summary>
        public string HtmlToPlaintext(string html)
        {
            string outstr = "";

            var document = new HtmlDocument();

            document.LoadHtml(html.Replace("&nbsp;", ""));
            document.DocumentNode.Descendants()
                .Where(n => n.Name == "script" || n.Name == "style")
                .ToList()
                .ForEach(n => n.Remove());

            var body = document.DocumentNode.SelectSingleNode("//body");
            if (body == null) return html;

            // The XPath starts at the document root, so text outside the body, such as a head
            // title, is collected as well.
            var textNodes = body.SelectNodes("//text()");
            if (textNodes != null)
            {
                foreach (var node in textNodes)
                {
                    // Example: "<body><p>A</p>\n<p>B</p></body>" yields text nodes "A", "\n" and
                    // "B", giving "A\n\n\nB\n", which the next steps reduce to "A\nB\n".
                    outstr += node.InnerText + "\n";
                }
            }

            // Carriage returns go first so that CRLF runs become plain newline runs and the regex
            // can collapse them; lines holding only spaces are not collapsed.
            outstr = outstr.Replace("\r", "");
            outstr = Regex.Replace(outstr, @"[\n]+", "\n");

            // After collapsing, at most one leading newline can remain, so removing a single
            // character is enough.
            if (outstr.Length > 0 && outstr[0] == '\n') outstr = outstr.Remove(0, 1);

            return outstr;
        }

        /// <summary>
        /// Looks for a line containing "threadid:" and returns the text between the first '&lt;'
        /// and the first '&gt;' on that line. Input is lower-cased and stripped of spaces first, so
        /// "Thread ID: &lt;AB12&gt;" becomes "threadid:&lt;ab12&gt;" and yields "ab12". A later
        /// marker line overrides an earlier one, and "" means no marker was found.
        /// </summary>
        public string ExtractThreadID(string mailbody)
        {
            if (mailbody == null) return "";
            mailbody = mailbody.ToLower();
            mailbody = mailbody.Replace(" ", "");

            var threadID = "";

            string[] mailContent = mailbody.Split("\n");

            foreach (var token in mailContent)
            {
                if (!token.Contains("threadid:"))
                {
                    continue;
                }

                var begin = token.IndexOf("<");
                var end = token.IndexOf(">");

                // A marker without its angle brackets names no thread.
                if (begin < 0 || end < begin)
                    continue;

                // The brackets are searched on the whole line, so a pair that appears before the
                // marker text is the one taken.
                threadID = token.Substring(begin + 1, end - begin - 1);
            }

            return threadID;
        }

        /// <summary>
        /// Uses only the first line of the body, trimmed, as the entity index query, and returns
        /// the first row or null when nothing matches.
        /// </summary>
        public DynamicEntity FindEntity(string mailBody)
        {
            string line;
            if (!mailBody.Contains('\n'))
            {
                line = mailBody;
            }
            else
            {
                line = mailBody.Split('\n')[0];
            }
            line = line.Trim();

            using (var db = _dam.CreateAdapter())
            {
                var result = db.ExecuteEntityIndexQuery(line, null).Rows;
                if (result.Count == 0) return null;
                return result[0];
            }
        }

        public MessageThread FindMessageThread(string threadID)
        {
            // IDs are stored upper-case, and the thread ID is read from the lower-cased body.
            threadID = threadID?.ToUpperInvariant();
            using (var context = _dam.CreateEFContext())
            {
                // FirstOrDefault gives null when no thread has this ID, and a null ID also ends in
                // null.
                var thread = context.MessageThreads.FirstOrDefault(mt => mt.ID == threadID);
                return thread;
            }
        }

        /// <summary>
        /// Creates an open thread whose Description copies its name; a null or empty name creates
        /// nothing and returns null.
        /// </summary>
        public MessageThread CreateThread(string name, string subjectClass, string subjectID)
        {
            if (name == "" || name == null) return null;

            using (_dam.CreateAdapter())
            {
                using (var context = _dam.CreateEFContext())
                {
                    var mthread = new MessageThread {   
                                                        SubjectClass = subjectClass, 
                                                        SubjectID = subjectID,
                                                        ID = context.CreateID<MessageThread>(),
                                                        Name = name,
                                                        Description = name,
                                                        Status = "Open"
                    };
                    // ProjectID is filled only for project subjects; other subject classes leave
                    // it unset.
                    if (subjectClass == "Project")
                        mthread.ProjectID = subjectID;
                    var threadEntry = context.MessageThreads.Add(mthread);
                    context.SaveChanges();

                    if (threadEntry == null) return null;
                    return mthread;
                }
            }
        }

        /// <summary>
        /// Creates an open message in the given thread, copying the thread's subject so that the
        /// message and the thread point at the same record; a null argument returns null without
        /// writing.
        /// </summary>
        public Core.DataAccess.Message AddMessageToThread(string msg, string usr, MessageThread thread)
        {
            if (msg == null || usr == null || thread == null) return null;

            using (_dam.CreateAdapter())
            {
                using (var context = _dam.CreateEFContext())
                {
                    var message = new Core.DataAccess.Message { 
                                                        SubjectClass = thread.SubjectClass, 
                                                        SubjectID = thread.SubjectID,
                                                        ID = context.CreateID<Core.DataAccess.Message>(),
                                                        Content = msg,
                                                        CreatedBy = usr,
                                                        ThreadID = thread.ID,
                                                        Status = "Open"
                    };
                    // The project link is taken from the thread rather than from SubjectID, so the
                    // thread must carry its ProjectID.
                    if (thread.SubjectClass == "Project")
                        message.ProjectID = thread.ProjectID;
                    var msgEntry = context.Messages.Add(message);
                    context.SaveChanges();

                    if (msgEntry == null) return null;
                    return message;
                }
            }
        }

        /// <summary>
        /// Stores the raw message body as a UTF-8 HTML file named after the message, for example
        /// "M1_content.html", owned by the message's creator.
        /// </summary>
        public Core.DataAccess.File AddRawContentFile(string content, Core.DataAccess.Message msg)
        {
            using(var context = _dam.CreateEFContext())
            {
                var fileManager = new FileManager(context, _settings.FileStorage, _dam);
                var file = fileManager.Create(new Core.DataAccess.File 
                                                            {   Type = "RawEmailContent",
                                                                Name = msg.ID + "_content.html",
                                                                Content = Encoding.UTF8.GetBytes(content),
                                                                SubjectClass = "Message",
                                                                SubjectID = msg.ID,
                                                                ID = context.CreateID<Core.DataAccess.File>(),
                                                                CreatedBy = msg.CreatedBy,
                                                                MediaType = "text/html"
                                                             });
                // The file is first created, then handed to storage, and the context is saved only
                // afterwards, so both steps are committed in one SaveChanges.
                file = fileManager.AddToStorage(file, null);
                
                context.SaveChanges();
                return file;
            }
        }

        /// <summary>
        /// Same create, store and save sequence as the raw-content file, but with caller-given
        /// bytes, name, type and media type; a null content or message returns null.
        /// </summary>
        public Core.DataAccess.File AddFile(byte[] content, string fileName, Core.DataAccess.Message msg, string type, string mediaType)
        {
            if (content == null || msg == null) return null;
            using (var context = _dam.CreateEFContext())
            {
                var fileManager = new FileManager(context, _settings.FileStorage, _dam);
                var file = fileManager.Create(new Core.DataAccess.File 
                                                            {   Type = type,
                                                                Name = fileName,
                                                                Content = content,
                                                                SubjectClass = "Message",
                                                                SubjectID = msg.ID,
                                                                ID = context.CreateID<Core.DataAccess.File>(),
                                                                CreatedBy = msg.CreatedBy,
                                                                MediaType = mediaType
                                                            });
                file = fileManager.AddToStorage(file, null);
                
                context.SaveChanges();
                return file;
            }
        }

        /// <summary>
        /// Points inline images in the message at the stored files: for every file, each src='name'
        /// in the content becomes src='../api/file/ID'. For example, name "logo.png" with ID "F1"
        /// turns src='logo.png' into src='../api/file/F1'. Only single-quoted src attributes match.
        /// </summary>
        public Core.DataAccess.Message UpdateForInlines(Core.DataAccess.Message msg, List<Core.DataAccess.File> inlines)
        {
            using (_dam.CreateAdapter())
            {
                using (var context = _dam.CreateEFContext())
                {
                    foreach (var file in inlines)
                    {
                        // Escaping keeps characters such as the dot in a file name literal; a null
                        // name escapes to "" and therefore matches src=''.
                        var regex = new Regex(String.Format("src='{0}'", Regex.Escape(file.Name ?? "")));

                        var urlLink = String.Format("src='../api/file/{0}'", file.ID);
                        
                        msg.Content = regex.Replace(msg.Content, urlLink);
                    }
                    // Update marks the whole detached message as modified, so every column is
                    // written, not only Content.
                    var res = context.Messages.Update(msg);
                    context.SaveChanges();
                    if (res == null) return null;
                    return msg;
                }
            }
        }
    }
}
