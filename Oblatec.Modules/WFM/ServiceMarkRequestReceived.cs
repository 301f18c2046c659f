/*
 * Marks one request as received by the current user: it loads the request by ID, sets its status
 * to Received and its recipient to the current user, and saves.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Common.Models;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Req = Oblatec.Core.DataAccess.Request;

namespace Oblatec.Modules.WFM
{
    public class ServiceMarkRequestReceived
    {
        readonly IDataAccessManager _dam;
        CurrentUser                 _currentUser;

        public ServiceMarkRequestReceived(IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor)
        {
            _dam = dam;
            _currentUser = currentUserAccessor.CurrentUser;
        }

        public object Execute(dynamic payload)
        {
            // The dynamic payload is converted to string at run time, so the caller must pass the
            // request ID itself.
            string requestID = payload;

            // Send microservice query to DAM

            using (var db = _dam.CreateEFContext())
            {
                // Single throws if no request or more than one has this ID, so nothing is saved
                // then.
                var req = db.Requests.Single(r => r.ID == requestID);
                req.Status = "Received";
                req.RecipientID = _currentUser.ID;

                db.SaveChanges();
            }

            return "OK";
        }
    }
}
