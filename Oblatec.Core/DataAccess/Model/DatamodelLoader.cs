using System.IO;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Settings;

namespace Oblatec.Core.DataAccess.Model
{
    /// <summary>
    /// Builds the program's model: the core description shipped with this part, the tables of the
    /// apps' descriptions under their app prefixes, then the views of DBViews*, parsed against
    /// it. Views that select from other views come after them.
    /// </summary>
    public static class DatamodelLoader
    {
        public static Datamodel Load(OblatecSettings settings, params (string Resource, string AppPrefix)[] apps)
        {
            var model = DatamodelParser.Parse(ReadResource("Oblatec.Core.datamodel"));
            foreach (var app in apps)
                model.Tables.AddRange(DatamodelParser.Parse(ReadResource(app.Resource), model, app.AppPrefix).Tables);

            foreach (var views in new[]
            {
                DBViewsCore.EntityIndex(model, settings),
                DBViewsCore.EntityAttribute(settings),
                DBViewsCore.AuditTrailQuery,
                DBViewsCore.AuditTrail(model, settings),
                DBViewsAssayDM.DDL,
                DBViewsWFM.DDL(settings),
                DBViewsPnS.DDL,
                DBViewsApproval.DDL,
                DBViewsApps.DDL,
                DBViewsClientBavarian.DDL(settings),
            })
            {
                model.Views.AddRange(DatamodelParser.Parse(views, model).Views);
            }

            return model;
        }

        /// <summary>
        /// The text of a model description embedded in the program.
        /// </summary>
        public static string ReadResource(string name)
        {
            using var stream = typeof(DatamodelLoader).Assembly.GetManifestResourceStream(name);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
