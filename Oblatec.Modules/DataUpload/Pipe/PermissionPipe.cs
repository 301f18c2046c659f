using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Queries;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Modules.DataUpload.Pipe
{
	public class PermissionPipe : EntityPipe
	{
		public PermissionPipe(SaveEntitiesService saveService) : base(saveService)
		{
		}

		public override void AllPostCommit(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
		{
			// Inserted and updated PermissionMatrix rows trigger a refresh.
			var permissions = GetPermissions(entitiesToInsert.Concat(entitiesToUpdate).ToList());
			// Returns early when no user manager is configured, for example when running outside a
			// user session.
			if (!permissions.Any() || _saveService.OblatecUserManager == null)
				return;

			using (var context = _saveService.Dam.CreateEFContext()) {
				// Get all roles that were inserted
				var roles = new HashSet<string>();
				var userIds = new HashSet<string>();
				var departmentIds = new HashSet<string>();
				// An updated row that keeps its role carries none, so its role is read back.
				foreach (var permission in permissions) {
					roles.Add(permission.Value<string>("userRoleID") ?? context.PermissionMatrix.Find(permission.ID)?.UserRoleID);
				}

				// Get all users that have the roles that were updated
				foreach (var userRole in roles) {
					foreach (var permission in context.RoleAccessMatrix.Where(r => r.Role == userRole)) {
						userIds.Add(permission.UserID);
						departmentIds.Add(permission.DepartmentID);
					}
				}

				// Get all users in departments that have a role which was updated
				foreach (var departmentID in departmentIds) {
					foreach (var userID in context.Users.Where(u => u.DepartmentID == departmentID).Select(u => u.ID)) {
						userIds.Add(userID);
					}
				}

				// Called once with the whole deduplicated set of user IDs.
				_saveService.OblatecUserManager.Refresh(userIds);
			}
		}

		private IEnumerable<DynamicEntity> GetPermissions(List<DynamicEntity> entitiesToInsert)
		{
			return entitiesToInsert.Where(e => e["eClass"].Equals("PermissionMatrix"));
		}
	}
}
