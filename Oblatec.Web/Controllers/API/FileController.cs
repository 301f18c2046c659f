/*
 * Returns a stored file by ID to authenticated callers. Each request builds a FileManager from its
 * own EF context, the file storage settings and the data access manager, and that manager does the
 * lookup.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.Settings;
using Oblatec.Modules.Files;

namespace Oblatec.Web.Controllers.API
{
	/// <summary>
	/// Serves a file's content with its media type, from whichever store holds it.
	/// </summary>
	[Authorize]
	[Route("api/file")]
	public class FileController : ApiController
	{
		private readonly IDataAccessManager _dam;
		private readonly OblatecSettings _settings;

		public FileController(IDataAccessManager dam, OblatecSettings settings)
		{
			_dam = dam;
			_settings = settings;
		}

		[HttpGet("{id}")]
		public IActionResult Get(string id)
		{
			using var db = _dam.CreateEFContext();
			var file = new FileManager(db, _settings.FileStorage, _dam).Get(id);
			// A file with no media type is sent as application/octet-stream.
			return File(file.Content, file.MediaType ?? "application/octet-stream");
		}
	}
}
