/*
 * Serves OData content: metadata as EDMX text, plus the root and named entity sets, each either as
 * an ODataSetPayload or as an Atom feed string.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Core.DataAccess.OData
{
    public interface IODataService
    {
        string GetMetadataEDMX();
        ODataSetPayload GetRoot();
        string GetRootAtomFeed(string hostname);
        /// <summary>
        /// Each query key maps to StringValues, so one key can carry several values.
        /// </summary>
        ODataSetPayload GetEntitySet(string view, IEnumerable<KeyValuePair<string,StringValues>> queryString);
        string GetEntitySetAtomFeed(string hostname, string view, IEnumerable<KeyValuePair<string, StringValues>> queryString);
    }
}
