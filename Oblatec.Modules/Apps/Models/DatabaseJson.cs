/*
 * Describes an app's database section as plain settable properties: a prefix, sequence
 * definitions, SQL views tagged with an access scope, and seed entries.
 */
using System;
using System.Collections.Generic;

namespace Oblatec.Modules.Apps.Models
{
    public class DatabaseJson
    {
        public string Prefix { get; set;}
        /// <summary>
        /// Unlike the manifest collections, these lists and the Seed array have no initialiser, so
        /// they stay null unless set.
        /// </summary>
        public List<SequencesJson> Sequences { get; set; }
        public List<ViewsJson> Views { get; set; }
        public string[] Seed { get; set; }


        public class SequencesJson
        {
            public string Id { get; set; }
            public string Prefix { get; set; }
            public int MinDigits { get; set; }
            public string Type { get; set; }
            public string[] Env { get; set; }
        }

        public class ViewsJson
        {
            public string Name { get; set; }
            public string AccessScope { get; set; }
            public string Sql { get; set; }
        }

    }
}
