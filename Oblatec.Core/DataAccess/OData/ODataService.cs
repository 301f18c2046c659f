/*
 * Answers OData v4 requests from a Datamodel and an IDataAccessManager, both fixed at construction
 * and shared by every call. Metadata and the service root are built only from the model's views
 * and columns, without touching the database. An entity-set request parses the view name and
 * query-string pairs into a QueryFromODataURL. It runs that query on a fresh adapter from the
 * manager and wraps the rows in an ODataSetPayload. The Atom-feed members are virtual and throw
 * here, leaving Atom to a subclass that overrides them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Microsoft.Extensions.Primitives;

namespace Oblatec.Core.DataAccess.OData
{
    public class ODataService : IODataService
    {

        protected Datamodel _model;
        protected IDataAccessManager _dam;
        public ODataService(Datamodel model, IDataAccessManager dam)
        {
            this._model = model;
            this._dam = dam;
        }

        /// <summary>
        /// Produces an OData v4 EDMX document with one EntityType and one EntitySet per view. Both
        /// use the fixed namespace Oblatec.OData.Views, so EntityType references must keep that
        /// prefix. Names are inserted without XML escaping.
        /// </summary>
        public string GetMetadataEDMX()
        {

            var sb = new StringBuilder();

            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append("<edmx:Edmx xmlns:edmx=\"http://docs.oasis-open.org/odata/ns/edmx\" Version=\"4.0\">");
            sb.Append("<edmx:DataServices>");
            sb.Append("<Schema xmlns=\"http://docs.oasis-open.org/odata/ns/edm\" Namespace=\"Oblatec.OData.Views\">");
            // Entity types are written first, then a second pass over the same Views writes the
            // matching entity sets inside the container.
            foreach (var view in _model.Views)
            {
                sb.AppendLine("<EntityType Name=\"" + view.Name + "\">");
                foreach (var col in view.Columns)
                {
                    // The Type attribute is each column's Database.EdmType text, written as given.
                    sb.Append("<Property Name=\"" + col.Name + "\" Type=\"" + col.Database.EdmType + "\"/>");
                }
                sb.Append("</EntityType>");
            }
            sb.Append("<EntityContainer Name=\"DefaultContainer\">");
            foreach (var view in _model.Views)
            {
                sb.Append("<EntitySet Name=\"" + view.Name + "\" EntityType=\"Oblatec.OData.Views." + view.Name + "\"/>");
            }
            sb.Append("</EntityContainer>");
            sb.Append("</Schema>");
            sb.Append("</edmx:DataServices>");
            sb.Append("</edmx:Edmx>");
            return sb.ToString();
        }

        public ODataSetPayload GetRoot()
        {
            // Each view becomes one entry whose url equals its name, a path relative to the
            // service root. Name and Hostname stay unset, so the context reads "/odata/$metadata"
            // with no fragment.
            return new ODataSetPayload() { Value = _model.Views.Select(x => new Dictionary<string, object>() { { "name", x.Name }, { "kind", "EntitySet" }, { "url", x.Name } }) };
        }

        public ODataSetPayload GetEntitySet(string view, IEnumerable<KeyValuePair<string, StringValues>> queryString = null)
        {
            QueryFromODataURL query = new QueryFromODataURL(_model, view, queryString, true);

            // The adapter is created per call and disposed when the block ends.
            using (IDatabaseAdapter db = _dam.CreateAdapter())
            {
                QueryResult qr = db.ExecuteQueryDefinition(query, false);

                // Name comes from the resolved query's view, not from the view argument. Hostname
                // is left unset, so the context reads "/odata/$metadata#" plus that name.
                return new ODataSetPayload() { Name = query.View.Name, Value = qr.Rows };
            }
        }

        /// <summary>
        /// Atom feeds are OData v3; ODataV3Service serves them.
        /// </summary>
        public virtual string GetRootAtomFeed(string hostname)
        {
            throw new System.NotSupportedException("Atom feeds are served by ODataV3Service.");
        }

        public virtual string GetEntitySetAtomFeed(string hostname, string view, IEnumerable<KeyValuePair<string, StringValues>> queryString = null)
        {
            throw new System.NotSupportedException("Atom feeds are served by ODataV3Service.");
        }
    }

}
