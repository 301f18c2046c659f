/*
 * Models the app manifest as nested types. PackageJson supplies package identity, and GenAppJson
 * adds a type and an Oblatec section. That section holds runtime and CLI versions, scopes, and a
 * contributions block of dashboards, menu, preview features, plugins, routes and user roles. Lists
 * and the dictionary start empty, so they can be iterated without null checks.
 */
using System;
using System.Collections.Generic;
using Oblatec.Modules.DataUpload;

namespace Oblatec.Modules.Apps.Models
{
    /// <summary>
    /// App manifest: package identity plus the Oblatec section describing what the app
    /// contributes.
    /// </summary>
    public class GenAppJson : PackageJson
    {
        public string Type { get; set; }

        /// <summary>
        /// Initialised so a manifest without a Oblatec section still yields empty scopes and
        /// contributions rather than null.
        /// </summary>
        public OblatecJson Oblatec { get; set; } = new OblatecJson();

        public class OblatecJson
        {
            public string RuntimeVersion { get; set; }
            public string CliVersion { get; set; }
            public List<string> Scopes { get; set; } = new List<string>();
            public ContributionsJson Contributions { get; set; } = new ContributionsJson();

            public class ContributionsJson
            {
                /// <summary>
                /// Arrays here have no initialiser and stay null when unset, unlike the lists
                /// below.
                /// </summary>
                public string[] Dashboards { get; set; }

                /// <summary>
                /// Typed as object, so the menu can hold any shape; its structure is left to the
                /// code that reads it.
                /// </summary>
                public object Menu { get; set; }
                public List<PreviewFeatureJson> PreviewFeatures { get; set; } = new List<PreviewFeatureJson>();
                public List<PluginJson> Plugins { get; set; } = new List<PluginJson>();
                public List<RouteJson> Routes { get; set; } = new List<RouteJson>();
                /// <summary>
                /// Maps one string to another; keys and values are free-form strings with no
                /// validation here.
                /// </summary>
                public Dictionary<string, string> UserRoles { get; set; } = new Dictionary<string, string>();

                public class PreviewFeatureJson
                {
                    public string Id { get; set; }
                    /// <summary>
                    /// Nullable, so an unset default can be told apart from an explicit false.
                    /// </summary>
                    public bool? Default { get; set; }
                    public string Name { get; set; }
                    public string Description { get; set; }
                }

                public class PluginJson
                { }

                public class RouteJson
                {
                    public string Id {get;set;}
                    /// <summary>
                    /// Route and Roles are arrays that stay null when unset, so readers must check
                    /// before iterating.
                    /// </summary>
                    public string[] Route { get; set; }
                    public string Title { get; set; }
                    public string PageId { get; set; }
                    public string[] Roles { get; set; }
                    public string Type { get; set; }
                }
            }
        }
    }
}
