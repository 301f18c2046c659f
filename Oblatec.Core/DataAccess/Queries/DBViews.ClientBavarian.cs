/*
 * Returns a fixed DDL text for an ApprovalDocs view, giving one row per attached file with the
 * approval's ID, department and experiment.
 */
namespace Oblatec.Core.DataAccess.Queries
{
	public class DBViewsClientBavarian
	{
		public static string DDL(Settings.OblatecSettings settings)
		{
			return @"
GROUP: AppFACS
    VIEW: ApprovalDocs
    Read: Department,Project
SELECT app.DepartmentID, app.ID AS ApprovalID, app.ExperimentID, doc.FileID
FROM WFM_Approval AS app
JOIN WFM_ApprovalDoc AS doc ON doc.ApprovalID = app.ID
";
		}
	}
}
