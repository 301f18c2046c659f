using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Core.DataAccess.Queries.Definitions
{
    public class QueryFetchEntity : QueryDefinition
    {
        /// <summary>
        /// The result includes fetch operations to retrieve extra detail for the entity class.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="lcEClass">lowercase eClass</param>
        /// <param name="id"></param>
        public QueryFetchEntity(Datamodel model, string lcEClass, string id)
        {
            // fetch  the entity view
            View = model.FindView(lcEClass);

            IncludeAccessTypeColumn = true;
            IncludeEClassColumn = true;
            // Redacted records are included so that a single fetch returns the record even when
            // access is restricted.
            IncludeRedacted = true;

            // add fetch criteria for the entity
            FilterExpression = new Filter(new Field("ID"), "eq", id);

            // Model is never set here, so any path that calls Model would fail; Validate only uses
            // View and the filter tree.
            Validate();
        }
    }
}
