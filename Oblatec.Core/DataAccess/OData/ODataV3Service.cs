/*
 * Builds OData version 3 Atom XML documents by appending strings: a service document that lists
 * the data model's views as collections, and an entity-set feed for one view. The feed method
 * turns the view name and query string into a query definition, runs it through an adapter created
 * by the data access manager, and writes one Atom entry per result row. Host names, view names,
 * IDs and values go through SecurityElement.Escape before they are embedded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Oblatec.Core.DataAccess.Managers;
using Microsoft.Extensions.Primitives;

namespace Oblatec.Core.DataAccess.OData
{
    public class ODataV3Service : ODataService
    {
        public ODataV3Service(Datamodel model, IDataAccessManager dam)
            : base(model, dam)
        {
        }

        public override string GetRootAtomFeed(string hostname)
        {
            var xml = new System.Text.StringBuilder();

            xml.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            // Collection hrefs are relative to this xml:base, so host "h" and view "Orders"
            // resolve to "h/ODataV3/Orders".
            xml.Append(@"<service xmlns=""http://www.w3.org/2007/app"" xmlns:atom=""http://www.w3.org/2005/Atom"" xml:base=""" + SecurityElement.Escape(hostname) + @"/ODataV3/"">");
            xml.Append(@"<workspace>");
            xml.Append(@"<atom:title>Default</atom:title>");

            // ToHashSet drops duplicate view names, so each name appears once as a collection.
            foreach (var view in _model.Views.Select(x => x.Name).ToHashSet())
            {
                xml.Append(@"<collection href="""+SecurityElement.Escape(view)+@""">");
                xml.Append(@"<atom:title>"+SecurityElement.Escape(view)+ "</atom:title>");
                xml.Append(@"</collection>");
            }

            xml.Append(@"</workspace>");
            xml.Append(@"</service>");

            return xml.ToString();
        }

        public override string GetEntitySetAtomFeed(string hostname, string view, IEnumerable<KeyValuePair<string, StringValues>> queryString = null )
        {
            var definition = new QueryFromODataURL(_model, view, queryString, true);
            // The adapter stays open until the whole feed is built and is disposed when the using
            // block ends.
            using (var adapter = _dam.CreateAdapter())
            {
                var serverQueryResult = adapter.ExecuteQueryDefinition(definition, false);
                
                var xml = new StringBuilder();
                var host = SecurityElement.Escape(hostname);
                // The view name comes from the parsed definition rather than the raw argument.
                var viewName = SecurityElement.Escape(definition.View.Name);

                xml.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                xml.Append(@"<feed xml:base=""" + host + @"/ODataV3/"" xmlns=""http://www.w3.org/2005/Atom"" xmlns:d=""http://schemas.microsoft.com/ado/2007/08/dataservices"" xmlns:m=""http://schemas.microsoft.com/ado/2007/08/dataservices/metadata"">");

                xml.Append(@"<id>"+host+@"/odata/" + viewName + "</id>");
                xml.Append(@"<title type=""text"">"+viewName+"</title>");
                xml.Append(@"<link rel=""self"" title="""+viewName+@""" href="""+viewName+"\" />");

                foreach(var row in serverQueryResult.Rows)
                {
                    xml.Append(@"<entry>");
                    // Convert.ToString turns a null ID into an empty string. An ID of 42 in view
                    // "Orders" gives the entry id "h/odata/Orders(42)" and the edit href
                    // "Orders(42)".
                    var id = SecurityElement.Escape(System.Convert.ToString(row["ID"]));
                    xml.Append(string.Format(@"<id>{0}/odata/{1}({2})</id>", host, viewName, id));
                    xml.Append(@"<category term=""" + viewName + @""" scheme=""http://schemas.microsoft.com/ado/2007/08/dataservices/scheme"" />");
                    xml.Append(string.Format(@"<link rel=""edit"" title=""{0}"" href=""{1}({2})"" />", viewName, viewName, id));
                    xml.Append(@"<title />");
                    xml.Append(@"<author><name/></author>");
                    xml.Append(@"<content type=""application/xml"">");
                    xml.Append(@"<m:properties>");

                    // Only columns whose ClrType is "string" become properties, so other columns
                    // do not appear in the entry.
                    foreach(var col in definition.View.Columns.Where(x => x.ClrType == "string"))
                    {
                        xml.Append(@"<d:" + col.Name + @" m:type=""" + col.Database.EdmType + @"""" );
                        var val = row[col.Name];
                        // A null value is written as a self-closing element marked m:null="true",
                        // which keeps it distinct from an empty string.
                        if (val == null)
                        {
                            xml.Append(" m:null=\"true\"/>");
                        }
                        else
                        {
                            xml.Append(">");
                            xml.Append(SecurityElement.Escape(val.ToString()));
                            xml.Append("</d:" +col.Name+ ">");
                        }
                    }

                    xml.Append(@"</m:properties>");
                    xml.Append(@"</content>");
                    xml.Append(@"</entry>");
                }

                xml.Append(@"</feed>");
                return xml.ToString();
            }

        }

    }

}
