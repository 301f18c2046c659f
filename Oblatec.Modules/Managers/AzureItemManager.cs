/*
 * Turns user-submitted error reports and page ratings into Azure DevOps work items through the
 * work item tracking REST client. The public methods read a JSON payload and build a list of
 * path/value pairs for work item fields, then hand the list to SubmitItem. SubmitItem uploads any
 * files as attachments via GetAttachments and links them as relations. It turns every pair into a
 * JSON Patch add operation, then either creates a new item in the configured project or updates an
 * existing one by ID. Connection settings are read once from OblatecSettings in the constructor,
 * and a new connection is opened on each call that talks to the service.
 */
using Microsoft.ApplicationInsights;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess;
using Oblatec.Core.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using File = Oblatec.Core.DataAccess.File;

namespace Oblatec.Modules.Managers
{
    public class AzureItemManager
    {
        private readonly TelemetryClient _telemetry;
        private readonly string _uri;
        private readonly string _personalAccessToken;
        private readonly string _project;

        /// <summary>
        /// Only the settings values are kept here; no connection is made until a request is sent.
        /// </summary>
        public AzureItemManager(TelemetryClient telemetry, OblatecSettings settings)
        {
            _uri = settings.AzureDevOps.Uri;
            _personalAccessToken = settings.AzureDevOps.PersonalAccessToken;
            _project = settings.AzureDevOps.Project;
            _telemetry = telemetry;
        }

        /// <summary>
        /// One work item patch entry: a JSON Patch path such as /fields/System.Title and the value
        /// to put there. SubmitItem turns each entry into an add operation.
        /// </summary>
        private class AzureField
        {
            public string Path { get; }
            public object Value { get; }

            public AzureField(string path, object value)
            {
                Path = path;
                Value = value;
            }
        }
        /// <summary>
        /// Pairs an uploaded attachment reference with the file name shown on the work item
        /// relation.
        /// </summary>
        private class AttachmentWithName
        {
            public string Name { get; }
            public AttachmentReference Attachment { get; }
            public AttachmentWithName(AttachmentReference attachment, string name)
            {
                Attachment = attachment;
                Name = name;
            }
        }
        /// <summary>
        /// Writes each file's bytes into a fresh, randomly named folder under the system temp path
        /// and uploads it with CreateAttachmentAsync, blocking on the result. If any step throws,
        /// the loop stops and the attachments uploaded so far are still returned. The temp folder
        /// is then deleted recursively, and errors from that delete are ignored.
        /// </summary>
        private List<AttachmentWithName> GetAttachments(WorkItemTrackingHttpClient workItemTrackingHttpClient, List<File> files)
        {
            var tempRootDir = Path.GetTempPath();
            var tempDirPath = Path.Combine(tempRootDir, "temp-bug-attachment_" + Path.GetRandomFileName());

            var attachments = new List<AttachmentWithName>();
            try
            {
                Directory.CreateDirectory(tempDirPath);
                foreach (var file in files)
                {
                    // GetFileName drops any directory part of the supplied name, so
                    // "a/b/report.png" becomes "report.png". The full path is then resolved so
                    // that the next check compares absolute paths.
                    string fileName = Path.GetFileName(file.Name);
                    string filePath = Path.GetFullPath(Path.Combine(tempDirPath, fileName ?? string.Empty));
                    // Files with no usable name, or whose resolved path does not sit inside the
                    // temp folder, are skipped and not uploaded. The trailing separator keeps out
                    // a sibling folder whose name merely starts with the temp folder's name.
                    if (string.IsNullOrEmpty(fileName) || !filePath.StartsWith(Path.GetFullPath(tempDirPath) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Two files with the same name overwrite each other on disk. Each one is
                    // written and uploaded before the next, so both are still attached.
                    System.IO.File.WriteAllBytes(filePath, file.Content);
                    var attachment = workItemTrackingHttpClient.CreateAttachmentAsync(filePath).Result;
                    // The relation takes the caller's original file name, not the stripped one
                    // used on disk.
                    attachments.Add(new AttachmentWithName(attachment, file.Name));
                }
            }
            catch { }

            try
            {
                Directory.Delete(tempDirPath, true);
            }
            catch { }
            return attachments;
        }

        /// <summary>
        /// Authenticates with the personal access token as a basic credential with an empty user
        /// name. The caller's fields list is extended in place with attachment relations before the
        /// patch is built.
        /// </summary>
        private async Task<WorkItem> SubmitItem(List<AzureField> fields, string workItemType, List<File> files = null, int? azureId = null)
        {
            var uri = new Uri(_uri);
            var credentials = new VssBasicCredential(string.Empty, _personalAccessToken);

            var connection = new VssConnection(uri, credentials);
            var workItemTrackingHttpClient = connection.GetClient<WorkItemTrackingHttpClient>();

            if (files != null && files.Count > 0)
            {
                var attachments = GetAttachments(workItemTrackingHttpClient, files);
                foreach (var attachment in attachments)
                {
                    var val = new
                    {
                        rel = "AttachedFile",
                        url = attachment.Attachment.Url,
                        attributes = new
                        {
                            name = attachment.Name
                        }
                    };
                    // "-" is the JSON Patch append position, so each attachment adds a new
                    // AttachedFile relation instead of replacing an existing one.
                    fields.Add(new AzureField("/relations/-", val));
                }
            }

            // Every entry, fields and relations alike, becomes an add operation in list order.
            var patch = new JsonPatchDocument();
            foreach (var field in fields)
            {
                patch.Add(new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = field.Path,
                    Value = field.Value
                });
            }

            // With an ID, the existing item is patched and workItemType is not used. Without one,
            // a new item of that type is created in the configured project.
            if (azureId != null)
            {
                return await workItemTrackingHttpClient.UpdateWorkItemAsync(patch, (int)azureId);
            }
            return await workItemTrackingHttpClient.CreateWorkItemAsync(patch, _project, workItemType);
        }

        /// <summary>
        /// Builds a Bug when the JSON has error.message, otherwise an Issue. The HTML description
        /// combines the Application Insights session ID, the page URL, the error message and the
        /// user's expected and observed text.
        /// </summary>
        public async Task<WorkItem> CreateBugAsync(Error error, JObject json, List<File> files, ICurrentUserAccessor user)
        {
            // Don't add bugs or ratings to azure board if we are currently running an E2E test
            if (user.CurrentUser.ID.StartsWith("E2E-TEST")) return null;

            bool isBug = json["error"] != null && json["error"]["message"] != null;
            string stacktrace = null;
            if (isBug && json["error"]["stacktrace"] != null)
            {
                stacktrace = (string)json["error"]["stacktrace"];
                // Each stack trace line becomes its own div inside a pre/code block. For example,
                // "at A\nat B" becomes <pre><code><div>at A</div><div>at B</div></code></pre>.
                stacktrace = "<div>" + stacktrace;
                stacktrace = stacktrace.Replace("\n", "</div><div>");
                stacktrace = "<pre><code>" + stacktrace + "</div></code></pre>";
            }

            string message = null;
            if (isBug && json["error"]["message"] != null)
            {
                message = (string)json["error"]["message"];
            }

            string errorInfo = "<p></p>" +
                "<div><b>AppInsightsSessionID:</b> " + _telemetry.Context.Session.Id + "</div>" +
                "<div><b>URL:</b> <a href=\"" + error.URL + "\">" + error.URL + "</a></div>" +
                "<div><b>Message:</b>" +
                    "<p>" + message + "</p>" +
                "</div>" +
                "<div><b>Expected:</b>" +
                    "<p>" + error.Expected + "</p>" +
                "</div>" +
                "<div><b>Observed:</b>" +
                    "<p>" + error.Observed + "</p>" +
                "</div>";

            var fields = new List<AzureField>();
            // The title falls back from the report description to the error message, then to the
            // error ID, then to the literal "no-title".
            fields.Add(new AzureField("/fields/System.Title", error.Description ?? message ?? error.ID ?? "no-title"));
            fields.Add(new AzureField("/fields/System.Description", errorInfo));
            fields.Add(new AzureField("/fields/Microsoft.VSTS.Common.Priority", "3"));
            // Reports whose URL is missing or does not contain "localhost" are tagged
            // CustomerReported; only localhost URLs get DevReported.
            if (error.URL == null || !error.URL.Contains("localhost"))
            {
                fields.Add(new AzureField("/fields/System.Tags", "CustomerReported"));
            }
            else
            {
                fields.Add(new AzureField("/fields/System.Tags", "DevReported"));
            }
            // The stack trace and repro steps are sent only when they are non-empty.
            if (!string.IsNullOrEmpty(stacktrace))
            {
                fields.Add(new AzureField("/fields/Custom.Stacktrace", stacktrace));
            }
            if (!string.IsNullOrEmpty(error.Steps))
            {
                fields.Add(new AzureField("/fields/Microsoft.VSTS.TCM.ReproSteps", error.Steps));
            }
            fields.Add(new AzureField("/fields/Custom.OblatecVersion", "2020Q2.LOCAL-SDK"));
            fields.Add(new AzureField("/fields/Custom.ReportedBy", user.CurrentUser.Email + ", " + user.CurrentUser.User.Name));

            string workItemType = isBug ? "Bug" : "Issue";
            return await SubmitItem(fields, workItemType, files);
        }
        /// <summary>
        /// Creates a Rating work item with no attachments. The payload's entity holds content,
        /// rating and route, and url sits at the top level.
        /// </summary>
        public async Task<WorkItem> CreateRatingAsync(JObject json, ICurrentUserAccessor user)
        {
            string workItemType = "Rating";
            string content = (string)json["entity"]["content"];
            string rating = (string)json["entity"]["rating"];
            string route = (string)json["entity"]["route"];
            string url = (string)json["url"];

            // Maps the numeric rating string to the label stored in the Rating field. Anything
            // other than "1" to "5", including null, becomes "0 - No Rating".
            switch (rating)
            {
                case "1":
                    rating = "1 - Poor";
                    break;
                case "2":
                    rating = "2 - Fair";
                    break;
                case "3":
                    rating = "3 - Good";
                    break;
                case "4":
                    rating = "4 - Very Good";
                    break;
                case "5":
                    rating = "5 - Excellent";
                    break;
                default:
                    rating = "0 - No Rating";
                    break;
            }
            // The title uses the raw rating rather than the label: rating "4" on route "/home"
            // gives "4/5 rating of /home".
            string title = (string)json["entity"]["rating"] + "/5 rating of " + route;
            string description = "<div><b>Message:</b>" +
                    "<p>" + content + "</p>" +
                "</div>" +
                "<div><b>Route:</b>" +
                    "<p><code>" + route + "</code></p>" +
                "</div>";
            var fields = new List<AzureField>();
            fields.Add(new AzureField("/fields/System.Description", description));
            fields.Add(new AzureField("/fields/Microsoft.VSTS.Common.Rating", rating));
            fields.Add(new AzureField("/fields/Custom.ReportedBy", user.CurrentUser.Email));
            fields.Add(new AzureField("/fields/Custom.Url", url));
            fields.Add(new AzureField("/fields/System.Title", title));

            return await SubmitItem(fields, workItemType);
        }
        /// <summary>
        /// Reports whether a work item with this ID can be fetched, blocking on the request. Any
        /// exception, whether the item is missing or the call fails, yields false.
        /// </summary>
        public bool itemExists(int id)
        {
            var uri = new Uri(_uri);
            var credentials = new VssBasicCredential(string.Empty, _personalAccessToken);

            var connection = new VssConnection(uri, credentials);
            var workItemTrackingHttpClient = connection.GetClient<WorkItemTrackingHttpClient>();
            try
            {
                var workItem = workItemTrackingHttpClient.GetWorkItemAsync(id).Result;
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Rewrites the description and rating of an existing rating item, using the same label
        /// mapping as CreateRatingAsync. The title, reporter and URL are left unchanged.
        /// </summary>
        public async Task<WorkItem> EditRating(JObject json, int azureId)
        {
            string content = (string)json["entity"]["content"];
            string route = (string)json["entity"]["route"];
            string rating = (string)json["entity"]["rating"];

            switch (rating)
            {
                case "1":
                    rating = "1 - Poor";
                    break;
                case "2":
                    rating = "2 - Fair";
                    break;
                case "3":
                    rating = "3 - Good";
                    break;
                case "4":
                    rating = "4 - Very Good";
                    break;
                case "5":
                    rating = "5 - Excellent";
                    break;
                default:
                    rating = "0 - No Rating";
                    break;
            }

            string description = "<div><b>Message:</b>" +
                   "<p>" + content + "</p>" +
               "</div>" +
               "<div><b>Route:</b>" +
                   "<p><code>" + route + "</code></p>" +
               "</div>";
            var fields = new List<AzureField>();
            fields.Add(new AzureField("/fields/System.Description", description));
            fields.Add(new AzureField("/fields/Microsoft.VSTS.Common.Rating", rating));


            // Because an ID is passed, SubmitItem updates rather than creates, so this type string
            // is not used.
            return await SubmitItem(fields, "rating", null, azureId);
        }
    }
}
