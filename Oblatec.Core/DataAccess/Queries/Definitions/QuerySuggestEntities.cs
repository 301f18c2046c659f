
/*
 * Declares a query definition type that adds nothing to QueryDefinition.
 */
namespace Oblatec.Core.DataAccess.Queries.Definitions
{
    public class QuerySuggestEntities : QueryDefinition
    {        
    }
}
