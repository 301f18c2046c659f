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
			// Only inserted PermissionMatrix rows trigger a refresh; updated rows are not looked
			// at.
			var permissions = GetPermissions(entitiesToInsert);
			// Returns early when no user manager is configured, for example when running outside a
			// user session.
			if (!permissions.Any() || _saveService.OblatecUserManager == null)
				return;

			using (var context = _saveService.Dam.CreateEFContext()) {
				// Get all roles that were inserted
				var roles = new HashSet<string>();
				var userIds = new HashSet<string>();
				var departmentIds = new HashSet<string>();
				foreach (var permission in permissions.Where(p => p.HasField("userRoleID"))) {
					roles.Add(permission.Value<string>("userRoleID"));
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
