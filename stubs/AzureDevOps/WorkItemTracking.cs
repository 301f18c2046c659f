// Stand-in for the Azure DevOps client packages (not served here) and the Azure DevOps service:
// only the members AzureItemManager calls. A connection's work item client keeps the work items
// and attachments of its organisation URL in memory and applies the patch operations it is sent:
// "/fields/<name>" sets a field, "/relations/-" adds a relation.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Task = System.Threading.Tasks.Task;

namespace Microsoft.VisualStudio.Services.Common
{
    public class VssCredentials
    {
    }

    public class VssBasicCredential : VssCredentials
    {
        public VssBasicCredential(string userName, string password)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssConnection
    {
        private readonly Uri _baseUrl;

        /// <summary>
        /// The credentials are ignored here. A real VssConnection authenticates its requests with
        /// them.
        /// </summary>
        public VssConnection(Uri baseUrl, Microsoft.VisualStudio.Services.Common.VssCredentials credentials)
        {
            _baseUrl = baseUrl;
        }

        public T GetClient<T>() where T : Microsoft.TeamFoundation.WorkItemTracking.WebApi.WorkItemTrackingHttpClient
        {
            return (T)new Microsoft.TeamFoundation.WorkItemTracking.WebApi.WorkItemTrackingHttpClient(_baseUrl);
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    public enum Operation
    {
        /// <summary>
        /// Only Add exists here. The real enum also has Remove, Replace, Move, Copy and Test.
        /// </summary>
        Add
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        public Microsoft.VisualStudio.Services.WebApi.Patch.Operation Operation { get; set; }
        public string Path { get; set; }
        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public class AttachmentReference
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
    }

    public class WorkItem
    {
        public int? Id { get; set; }
        public string Project { get; set; }
        public string Type { get; set; }
        public IDictionary<string, object> Fields { get; } = new Dictionary<string, object>();
        public IList<object> Relations { get; } = new List<object>();
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient
    {
        private class Organisation
        {
            public int LastID;
            public ConcurrentDictionary<int, WorkItem> WorkItems = new ConcurrentDictionary<int, WorkItem>();
            public ConcurrentDictionary<Guid, byte[]> Attachments = new ConcurrentDictionary<Guid, byte[]>();
        }

        /// <summary>
        /// Static store keyed by organisation URL: every client for the same URL shares the same
        /// work items and attachments for the life of the process, whereas the real service stores
        /// them remotely.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Organisation> _organisations = new ConcurrentDictionary<string, Organisation>();
        private readonly string _baseUrl;
        private readonly Organisation _organisation;

        public WorkItemTrackingHttpClient(Uri baseUrl)
        {
            _baseUrl = baseUrl.ToString().TrimEnd('/');
            _organisation = _organisations.GetOrAdd(_baseUrl, _ => new Organisation());
        }

        public System.Threading.Tasks.Task<AttachmentReference> CreateAttachmentAsync(string fileName)
        {
            var id = Guid.NewGuid();
            _organisation.Attachments[id] = File.ReadAllBytes(fileName);
            return Task.FromResult(new AttachmentReference { Id = id, Url = _baseUrl + "/_apis/wit/attachments/" + id + "?fileName=" + Path.GetFileName(fileName) });
        }

        public System.Threading.Tasks.Task<WorkItem> CreateWorkItemAsync(JsonPatchDocument document, string project, string type)
        {
            var workItem = new WorkItem { Id = Interlocked.Increment(ref _organisation.LastID), Project = project, Type = type };
            _organisation.WorkItems[workItem.Id.Value] = Apply(workItem, document);
            return Task.FromResult(workItem);
        }

        public System.Threading.Tasks.Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id)
        {
            return Task.FromResult(Apply(Find(id), document));
        }

        public System.Threading.Tasks.Task<WorkItem> GetWorkItemAsync(int id)
        {
            return Task.FromResult(Find(id));
        }

        private WorkItem Find(int id)
        {
            if (!_organisation.WorkItems.TryGetValue(id, out var workItem))
                throw new InvalidOperationException("Work item " + id + " does not exist.");
            return workItem;
        }

        private static WorkItem Apply(WorkItem workItem, JsonPatchDocument document)
        {
            // The operation kind is never read; each operation acts by its path alone, unlike the
            // service, which applies the stated operation.
            foreach (var operation in document)
            {
                if (operation.Path == "/relations/-")
                    workItem.Relations.Add(operation.Value);
                else if (operation.Path.StartsWith("/fields/"))
                    workItem.Fields[operation.Path.Substring("/fields/".Length)] = operation.Value;
                else
                    throw new ArgumentException("Unknown path " + operation.Path);
            }
            return workItem;
        }
    }
}
