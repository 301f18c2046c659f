/*
 * Turns a posted JSON body into a PDF download. The body must carry an html string and may carry
 * options.watermark and options.landscape, and both are passed to
 * PdfServiceWrapper.GenerateFromHtml.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatec.Core.Common;
using Oblatec.Infrastructure;

namespace Oblatec.Web.Controllers.API
{
	[Authorize]
	[Route("api/pdf")]
	public class PdfController : ApiController
	{
		[HttpPost("html")]
		public IActionResult Post([FromBody] dynamic json)
		{
			// A missing html key stops the request before any PDF work starts.
			if (json["html"] == null)
				throw new UserMessageException(ErrorCode.MissingHtml, "HTML missing.", "Request with JSON { html: '<html>...</html>' }.");

			string html = json.Value<string>("html");
			// These defaults apply when options or its keys are absent: portrait, empty watermark.
			bool landscape = false;
			string watermark = "";
			dynamic options = json["options"];

			if (options != null)
			{
				if (options["watermark"] != null)
					watermark = options.Value<string>("watermark");

				if (options["landscape"] != null)
					landscape = options.Value<bool>("landscape");
			}

			var file = new PdfServiceWrapper().GenerateFromHtml(html, watermark, landscape);

			return File(file, "application/pdf");
		}
	}
}
