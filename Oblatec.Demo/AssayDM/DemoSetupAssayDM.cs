/*
 * Seeds a demo database by turning two JSON literals into entities and storing them through one
 * save service. Each literal is an object holding an entities array, and the eClass value of each
 * entry picks the kind of record built. The inbox literal holds three RequestInbox entries. The
 * method literal holds two Method entries followed by their Field entries. The fields are linked
 * to their method through an alias rather than a stored key, so the method literal only makes
 * sense when it is saved as one batch.
 */
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Settings;
using Oblatec.Demo.DemoManager;
using Oblatec.Modules.DataUpload;
using Newtonsoft.Json.Linq;

namespace Oblatec.Demo.AssayDM
{
    /// <summary>
    /// Seeds the request inboxes and the two assay methods with their parameter and result fields.
    /// </summary>
    public class DemoSetupAssayDM : IDemoSetup
    {
        /// <summary>
        /// Nothing is returned, and the four arguments are passed straight into the save service.
        /// The work is two parse-then-save steps on the constants below, each passing null as the
        /// second Save argument. JObject.Parse runs before each Save, so a malformed literal throws
        /// before anything from that literal is saved. For example, a broken JSON_METHODS would
        /// leave the three inboxes stored and none of the eleven method entities, which are two
        /// methods and nine fields.
        /// </summary>
        public void InitializeDatabase(IDataAccessManager dam, Datamodel model, ICurrentUserAccessor currentUserAccessor, SettingsRepository settings)
        {

            // One save service is built with only the data manager, model, user and settings; the
            // other four arguments are null.
            SaveEntitiesService ses = new SaveEntitiesService(dam, model, currentUserAccessor, settings, null, null, null, null);
            // Inboxes are saved before methods, each as its own save call, so a failure in the
            // methods leaves the inboxes stored.
            ses.Save(JObject.Parse(JSON_REQUEST_INBOXES), null);
            // This batch holds two methods: ActivityAssayHZY with four fields and SolubilityAssay
            // with five. The names pH and BatchNo appear under both methods and are told apart
            // only by subjectID, so copying a field block without changing its alias attaches it
            // to the wrong method. Every Parameter field uses ResultParameter storage and sits in
            // the order form but not the result template. Every Result field uses ResultValue
            // storage and has the reverse flags. Each field's labelRegex is a pattern such as
            // Batch.*.
            ses.Save(JObject.Parse(JSON_METHODS), null);
        }

        /// <summary>
        /// Three inboxes, one per department, each named from its department ID plus the suffix
        /// _Assay.
        /// </summary>
        public const string JSON_REQUEST_INBOXES = @"{
	""entities"": 
[
{
  ""eClass"": ""RequestInbox"",
  ""name"": ""D123_Assay"",
  ""departmentID"": ""D123"",
  ""description"": ""Biology Assay Dept"",
  ""status"": ""Completed"",
  ""type"": ""Inbox""
},
{
  ""eClass"": ""RequestInbox"",
  ""name"": ""D234_Assay"",
  ""departmentID"": ""D234"",
  ""description"": ""Pharmacology Assay Dept"",
  ""status"": ""Completed"",
  ""type"": ""Inbox""
},
{
  ""eClass"": ""RequestInbox"",
  ""name"": ""D345_Assay"",
  ""departmentID"": ""D345"",
  ""description"": ""Enzyme Assay Dept"",
  ""status"": ""Completed"",
  ""type"": ""Inbox""
}
]
}
";

        /// <summary>
        /// Each method has an alias as its id, and its fields point back to it through subjectID with a
        /// leading #, so every field must follow its method in this list and use the matching
        /// alias.
        /// </summary>
        private const string JSON_METHODS = @"{

	""entities"": 
[
{
  ""eClass"": ""Method"",
  ""id"": ""#methodID"",
  ""name"": ""ActivityAssayHZY"",
  ""status"": ""Completed"",
  ""stepType"": ""Assay"",
  ""type"": ""Activity"",
  ""resultSubjectClass"": ""Sample"",
  ""allowUnknownFields"": true,
  ""requireAllSubjectIDs"": false,
  ""allowNewSubjectIDs"": true
},
{
  ""eClass"": ""Field"",
  ""name"": ""pH"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectID"": ""#methodID"",
  ""subjectClass"": ""Method"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Decimal"",
  ""mustValidate"": false,
  ""isRequired"": true,
  ""labelRegex"": ""pH"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""BatchNo"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectID"": ""#methodID"",
  ""subjectClass"": ""Method"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Text"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Batch.*"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""MaxActivity"",
  ""status"": ""Completed"",
  ""type"": ""Result"",
  ""subjectID"": ""#methodID"",
  ""subjectClass"": ""Method"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultValue"",
  ""dataType"": ""Float"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Max Activity"",
  ""inOrderForm"": false,
  ""inResultTemplate"": true
},
{
  ""eClass"": ""Field"",
  ""name"": ""HalfLife_S"",
  ""status"": ""Completed"",
  ""type"": ""Result"",
  ""subjectID"": ""#methodID"",
  ""subjectClass"": ""Method"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultValue"",
  ""dataType"": ""Float"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Half Life (S)"",
  ""inOrderForm"": false,
  ""inResultTemplate"": true
},
{
  ""eClass"": ""Method"",
  ""id"": ""#methodID2"",
  ""name"": ""SolubilityAssay"",
  ""status"": ""Completed"",
  ""type"": ""Activity"",
  ""stepType"": ""Assay"",
  ""resultSubjectClass"": ""Sample"",
  ""allowUnknownFields"": true,
  ""requireAllSubjectIDs"": false,
  ""allowNewSubjectIDs"": true
},
{
  ""eClass"": ""Field"",
  ""name"": ""pH"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Decimal"",
  ""mustValidate"": false,
  ""isRequired"": true,
  ""labelRegex"": ""pH"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""EtOH_Conc"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Decimal"",
  ""mustValidate"": false,
  ""isRequired"": true,
  ""labelRegex"": ""EtOH"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""BatchNo"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Text"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Batch.*"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""Solubility"",
  ""status"": ""Completed"",
  ""type"": ""Result"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultValue"",
  ""dataType"": ""Float"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Solubility"",
  ""inOrderForm"": false,
  ""inResultTemplate"": true
},
{
  ""eClass"": ""Field"",
  ""name"": ""Precipitate"",
  ""status"": ""Completed"",
  ""type"": ""Result"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultValue"",
  ""dataType"": ""Text"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Precipitate"",
  ""inOrderForm"": false,
  ""inResultTemplate"": true
}
]
}
";
    }
}
