/*
 * Holds package identity fields that the app manifest types inherit; Version is a plain string and
 * is not parsed here.
 */
using System;
using Oblatec.Modules.DataUpload;

namespace Oblatec.Modules.Apps.Models
{
    public class PackageJson
    {
        public string Name { get; set; }
        public string Namespace { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }

    }
}
