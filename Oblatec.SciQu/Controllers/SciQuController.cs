/*
 * Exposes authorized endpoints under /api/sciqu that change message and thread statuses through an
 * Entity Framework context, and remove a parent reference between two claims through a data
 * adapter. The status endpoints load rows by ID, set fixed status strings and save. The delete
 * endpoint finds the reference row by SQL before removing it. Bad input is reported by throwing
 * UserMessageException.
 */
using System;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.Settings;
using Oblatec.SciQu.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Web.Infrastructure;
using Oblatec.Web.Controllers.API;
using System.Linq;
using Oblatec.Core.DataAccess;

namespace Oblatec.SciQu.Controllers
{
    [Route("/api/sciqu")]
    [Authorize]
    [ApiExceptionFilter]
    public class SciQuController : ApiController
    {
        private readonly IDataAccessManager _dam;
        private readonly OblatecDBContext _db;
        private readonly ICurrentUserAccessor _currentUserAccessor;
        private readonly OblatecSettings _settings;

        public SciQuController(IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor, OblatecSettings settings)
        {
            // One EF context is created per controller instance and is shared by every message
            // endpoint handling that request.
            _db = dam.CreateEFContext();
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
            _settings = settings;
        }

        [HttpGet("test")]
        public IActionResult Get()
        {
            // Returns a fixed string, so a caller can check that routing and authorization
            // succeed.
            return Ok("ok");
        }

        #region MESSAGES
        [HttpPost("MarkDecision")]
        public ActionResult MarkDecision([FromBody]MarkMessageRequest request)
        {
            // Single throws when no message has this ID, or when more than one does; the thread is
            // then found through the message's ThreadID.
            var message = _db.Messages.Single(m => m.ID == request.MessageID); 
            var thread = _db.MessageThreads.Single(t => t.ID == message.ThreadID);

            message.Status = "Decision";
            thread.Status = "Resolved";
            // This one save call writes both status changes, so the decision and the resolved
            // thread are stored together.
            _db.SaveChanges();

            return Json(true);
        }

        [HttpPost("ResolveThread")]
        public ActionResult ResolveThread([FromBody]MarkThreadRequest request)
        {
            var thread = _db.MessageThreads.Single(t => t.ID == request.ThreadID);

            thread.Status = "Resolved";
            _db.SaveChanges();
            return Json(true);
        }

        [HttpPost("ReopenThread")]
        public ActionResult ReopenThread([FromBody]MarkThreadRequest request)
        {
            var thread = _db.MessageThreads.Single(t => t.ID == request.ThreadID);

            // Only the thread's status is reset; messages already marked Decision keep that
            // status.
            thread.Status = "Open";
            _db.SaveChanges();
            return Json(true);
        }
        #endregion

        #region References
        [HttpDelete("{claimID}/parent/{parentClaimID}")]
        public IActionResult DeleteParentClaim(string claimID, string parentClaimID)
        {
            if (string.IsNullOrEmpty(claimID) || string.IsNullOrEmpty(parentClaimID))
            {
                throw new UserMessageException(ErrorCode.RequestDataError, "claimID or parentID missing from input", string.Empty);
            }

            using (var adapter = _dam.CreateAdapter())
            {
                // A null scalar is treated below as meaning no row links this child claim to this
                // parent, and becomes a user-facing error.
                var associationID = adapter.ExecuteScalar(
                    "SELECT ID FROM App_Val_EntryRef WHERE ChildID = @claimID AND ParentID = @parentClaimID",
                    "@claimID", claimID, "@parentClaimID", parentClaimID);

                if (associationID == null)
                {
                    throw new UserMessageException(ErrorCode.InvalidAssociationParam, "No references between these two claims.", string.Empty);
                }

                // The scalar is cast to long, so the ID column must come back as a 64-bit integer.
                adapter.DeleteAssociatedRecord((long)associationID, "Val_EntryRef");
            }


            return Ok();
        }
        #endregion
    }
}
