/*
 * Handles POST requests to api/email that carry form data. The form is read, turned into an email
 * by EmailCreator, and passed to a new EmailHandler built from the injected EmailManager and
 * current-user accessor.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatec.Core.Common;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.Emails;
using Oblatec.Modules.Email;


namespace Oblatec.Web.Controllers.API
{
    [Route("api/email")]
    public class EmailController : ApiController
    {
        private readonly EmailManager _emailManager;
        private readonly ICurrentUserAccessor _currentUserAccessor;

        public EmailController(EmailManager emailManager, ICurrentUserAccessor currentUserAccessor)
        {
            _emailManager = emailManager;
            _currentUserAccessor = currentUserAccessor;
        }

        [HttpPost]
        public async Task<IActionResult> Post()
        {
            // The content type is checked before the body is read, so non-form requests end in a
            // bad-request UserMessageException.
            if (!Request.HasFormContentType)
                throw new UserMessageException(ErrorCode.BadRequest, "Wrong content type");

            var form = await Request.ReadFormAsync();
            var email = EmailCreator.CreateFromMultipartForm(form);
            // A fresh handler is created for each request.
            var handler = new EmailHandler(_emailManager, _currentUserAccessor);
            handler.HandleEmail(email);
            return Ok();
        }
    }


    public class JsonMultipart
    {
        /// <summary>
        /// Holds one uploaded form file.
        /// </summary>
        public IFormFile Payload { get; set; }
    }
}
