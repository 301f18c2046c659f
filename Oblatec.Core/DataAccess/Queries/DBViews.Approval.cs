/*
 * Holds the approval workflow views as one DDL text. Both views list signatures or attached
 * documents, and each row takes its DepartmentID from the parent WFM_Approval row.
 */
namespace Oblatec.Core.DataAccess.Queries
{
    public class DBViewsApproval
    {
        public const string DDL = @"
GROUP: WFM
    VIEW: ApprovalSignatureInfo
    Read: Department
    SELECT sig.ApprovalID, ap.DepartmentID, sig.UserID, sig.Role, sig.UtcApproved, sig.Notes, sig.Statement
    FROM WFM_ApprovalSignature AS sig
    JOIN WFM_Approval AS ap ON ap.ID = sig.ApprovalID

    VIEW: ApprovalDocInfo
    Read: Department
    SELECT doc.ApprovalID, ap.DepartmentID, doc.Role, f.ID AS FileID, f.name AS FileName
    FROM WFM_ApprovalDoc AS doc
    JOIN WFM_Approval AS ap ON ap.ID = doc.ApprovalID
    JOIN Core_File AS f ON f.id = doc.FileID
";
    }
}
