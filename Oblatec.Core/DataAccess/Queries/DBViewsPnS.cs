/*
 * Holds the PnS group's view definitions as one constant. They cover batch contents with their
 * batch's department and compound name, storage transaction items with location and entity
 * details, and samples and plates with their storage location.
 */
namespace Oblatec.Core.DataAccess.Queries
{
public class DBViewsPnS
{
    /// <summary>
    /// BatchContentView uses a LEFT JOIN, so contents without a compound still appear with a NULL
    /// CompoundName. StorageItem's two branches list the same ten columns in one order for the
    /// UNION.
    /// </summary>
    public const string DDL = @"
GROUP: PnS
    VIEW: BatchContentView
    Read: Department
SELECT batch.DepartmentID, bc.*, cpd.name AS CompoundName
FROM PnS_BatchContent AS bc
JOIN PnS_Batch AS batch ON batch.ID = bc.BatchID
LEFT JOIN Bio_Compound AS cpd ON cpd.id = bc.CompoundID

VIEW: StorageTransactionItem
    Read: Department
SELECT location.ID AS LocationID, location.Name AS LocationName,
  tcn.ID AS TransactionID, tcn.UserID AS UserID, tcn.Type AS TransactionType,
  item.SubjectID, item.SubjectClass, ent.Status AS SubjectStatus, ent.Type AS SubjectType,
  ent.Description AS SubjectDescription,
  location.DepartmentID, tcn.CreatedDate AS Date
FROM PnS_StorageTcnItem AS item
JOIN PnS_StorageTransaction AS tcn ON tcn.ID = item.TransactionID
JOIN PnS_Location AS location ON location.ID = tcn.LocationID
JOIN Core_V_Entity AS ent ON ent.EClass = item.SubjectClass AND ent.ID = item.SubjectID

VIEW: StorageItem
    Read: Department
SELECT ID, 'Sample' AS EClass, Name, UserID, Type, Status, Description, LocationID, Position, DepartmentID
FROM PnS_Sample
UNION
SELECT ID, 'Plate' AS EClass, Name, UserID, Type, Status, Description, LocationID, Position, DepartmentID
FROM PnS_Plate

";
}
}
