/*
 * Admin-only endpoints for permissions. GET returns a fixed list. DELETE finds a permission row by
 * id and refreshes each user whose role-access rows use that row's role, then deletes the row
 * through the data adapter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Managers;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Web.Controllers.API
{
	[Authorize("IS_ADMIN")]
	[Route("api/permission")]
	public class PermissionController : ApiController
	{
		private readonly IDataAccessManager _dam;
		private readonly IOblatecUserManager _users;
		public PermissionController(IDataAccessManager dam, IOblatecUserManager users)
		{
			_dam = dam;
			_users = users;
		}

		/// <summary>
		/// Static, so all requests share this single-entry list, which holds only the
		/// project-create permission.
		/// </summary>
		static readonly List<Core.Permission> _permissions = new List<Core.Permission>{Core.Permissions.Projects.Create};

		[HttpGet]
		public IActionResult Get()
		{
			return Json(_permissions);
		}

		[HttpDelete("{id}")]
		public IActionResult Delete(string id)
		{
			using (var adapter = _dam.CreateAdapter())
			using (var ef = _dam.CreateEFContext())
			{
				var permission = ef.PermissionMatrix.Find(id);
				foreach (var role in ef.RoleAccessMatrix.Where(r => r.Role == permission.UserRoleID))
				{
					// A role-access row names either one user or a department; a department row
					// refreshes every user whose DepartmentID matches.
					if (!string.IsNullOrEmpty(role.UserID))
						_users.Refresh(role.UserID);
					else
						_users.Refresh(ef.Users.Where(u => u.DepartmentID == role.DepartmentID).Select(u => u.ID));
				}
				// Users are refreshed before this delete runs.
				adapter.DeleteEntity(id, "PermissionMatrix");
			}
			return Ok();
		}
	}
}
