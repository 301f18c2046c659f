/*
 * Requires an Approval that reaches a final status to carry a signature, and turns that signature
 * into a separate ApprovalSignature record whose code must pass validation. CheckInsertPermissions
 * rejects Approval JSON whose status is Completed, Reviewed or Rejected when it has no signature
 * property. CheckUpdatePermissions runs that same check only when the stored status is Pending and
 * the incoming status differs from it. HandleField claims the Approval signature field and queues
 * an ApprovalSignature insert linked by ApprovalID. It also claims the ApprovalSignature code
 * field and checks it through the save service's authenticator.
 */
using System;
using Newtonsoft.Json.Linq;
using Oblatec.Core;
using Oblatec.Core.Common;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Utils;
using Oblatec.Modules.DataUpload.Save;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public class ApprovalPipe : EntityPipe
    {
        private const string FIELD_SIGNATURE = "signature";
        private const string FIELD_CODE = "code";

        public ApprovalPipe(SaveEntitiesService saveService) : base(saveService)
        {
        }

        public override void CheckInsertPermissions(Table table, JObject json)
        {
            // The signature lookup ignores case, and a signature property with any value skips the
            // check.
            if ((table as View).Name != "Approval" || json == null || json.GetValue(FIELD_SIGNATURE, StringComparison.OrdinalIgnoreCase) != null)
                return;

			var status = json.ValueIC<string>("status");
            // Any other status passes, including a missing one.
            if (status != "Completed" && status != "Reviewed" && status != "Rejected")
                return;

            throw new UserMessageException(ErrorCode.DataError, "A signature must be provided when saving Approval in state Completed, Reviewed or Rejected: " + json);
        }
		
		public override void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json)
        {
			if ((table as View).Name != "Approval" || json == null || json.GetValue("status", StringComparison.OrdinalIgnoreCase) == null)
                return;

			var currentStatus = dbEntity.Value<string>("status");
			var newStatus = json.ValueIC<string>("status");
			// A stored Pending approval sent as Completed without a signature throws. A stored
			// Reviewed approval sent as Completed is not checked.
			if (currentStatus == "Pending" && currentStatus != newStatus)
			{
				CheckInsertPermissions(table, json);
			}
		}
        
        public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value, DynamicEntity dbEntity)
        {
            if ((entity.Table as View).Name == "ApprovalSignature" && fieldName == FIELD_CODE)
            {
                // Returning true reports the code field as handled by this pipe.
                if (!_saveService.Authenticator.ValidateCode(value.ToString()))
                    throw new UserMessageException(ErrorCode.InvalidPasswordProvided, "The provided code was not valid.");

                return true;
            }

            if ((entity.Table as View).Name != "Approval" || fieldName != FIELD_SIGNATURE)
                return false;

            // The signature's properties, including code, fill the ApprovalSignature insert
            // through GenerateInsert, together with the ApprovalID and approval time set here.
            var obj = value.ToObject<JObject>();
            if (!obj.ContainsKey(FIELD_CODE))
                throw new UserMessageException(ErrorCode.DataError, "A code must be provided in the signature: " + obj);

            _saveService.AddInsertEntity(
                _saveService.GenerateInsert(
                    new DynamicEntity(_saveService.Model.FindTable("ApprovalSignature"))
                    {
                        {"ApprovalID", entity.ID},
                        {"UtcApproved", Core.Now.Utc}
                    }, obj));

            return true;
        }
    }
}
