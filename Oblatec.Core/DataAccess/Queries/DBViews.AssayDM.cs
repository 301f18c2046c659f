/*
 * Supplies the assay group's view definitions as one DDL text, and several of these views build on
 * each other. SampleResultSet links each sample to the result sets that hold any of its results.
 * ResultIndex flattens twelve result tables into one common shape of subject, result, status and
 * text columns. ResultContext and ResultContextWithImage then join those rows to their entity,
 * result set, workflow step and optional method. InVivoResults lists animal measurements together
 * with animal, group and dose details.
 */
using System;

namespace Oblatec.Core.DataAccess.Queries
{
	/// <summary>
	/// Each block in the text starts with VIEW and Read lines, followed by its SQL. ResultContext
	/// joins Assay_V_ResultIndex on both SubjectID and SubjectClass, because rows drawn from
	/// different source tables can share an ID. The views read by Project fill ProjectID with NULL.
	/// </summary>
	public static class DBViewsAssayDM
	{
		/// <summary>
		/// SampleResultSet matches value and image rows only where SubjectClass is 'Sample', and
		/// UNION already removes duplicate pairs. In ResultIndex, every branch drops Canceled and
		/// Failed rows, but only the plate layer and sequence annotation branches also require a
		/// ResultSetID. Quantity is cast to VARCHAR so that ResultText has one type across the
		/// union. ImageSubjectID is non-null only for image results that have a subject, so
		/// ResultContextWithImage leaves those rows out. In InVivoResults a canceled animal only
		/// blanks the animal columns, a canceled group drops the row, and a group with two doses
		/// yields two rows.
		/// </summary>
		public static readonly string DDL = @"
GROUP: Assay
    VIEW: SampleResultSet
    Read: All
WITH rvs AS (
    SELECT DISTINCT r.resultSetID, s.id
    FROM PnS_Sample s
    JOIN Assay_ResultValue r ON r.SubjectClass = 'Sample' AND r.SubjectID = s.id
),
rlcms AS (
    SELECT DISTINCT r.resultSetID, s.id
    FROM PnS_Sample s
    JOIN Assay_ResultLCMS r ON r.SampleID = s.id
),
rsq AS (
    SELECT DISTINCT r.resultSetID, s.id
    FROM PnS_Sample s
    JOIN Assay_ResultSqn r ON r.SampleID = s.id
),
ri AS (
    SELECT DISTINCT r.resultSetID, s.id
    FROM PnS_Sample s
    JOIN Assay_ResultImage r ON r.SubjectClass = 'Sample' AND r.SubjectID = s.id
),
allr AS (
    SELECT * FROM rvs
    UNION
    SELECT * FROM rlcms
    UNION
    SELECT * FROM rsq
    UNION
    SELECT * FROM ri
)
SELECT DISTINCT * FROM allr

    VIEW: ResultIndex
    Read: Department
    SELECT PlateID AS SubjectID, 'Plate' AS SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'PlateLayer' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM PnS_PlateLayer
WHERE Status <> 'Canceled' AND Status <> 'Failed' AND ResultSetID IS NOT NULL

UNION

SELECT BioSequenceID AS SubjectID, 'BioSequence' AS SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'SequenceAnnotation' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM Bio_SequenceAnnotation
WHERE Status <> 'Canceled' AND Status <> 'Failed' AND ResultSetID IS NOT NULL

UNION

SELECT AnimalID AS SubjectID, 'Animal' AS SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'ResultAnimalValue' AS ResultClass,
  CreatedDate, Status, Type, ValueText AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM Assay_ResultAnimalValue
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'ResultDataSeries' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM Assay_ResultDataSeries
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'ResultCurveFit' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM Assay_ResultCurveFit
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT BioSequenceID AS SubjectID, 'BioSequence' AS SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'ResultAbSeqAnalysis' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM Assay_ResultAbSeqAnalysis
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'File' AS ResultClass,
  CreatedDate, Status, Type,
  Name AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM Core_File
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'ResultImage' AS ResultClass,
  CreatedDate, Status, Type,
  Description AS ResultText, SubjectID AS ImageSubjectID, DepartmentID
FROM Assay_ResultImage
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT ProtSeqID AS SubjectID, 'BioSequence' AS SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'ResultSignalPep' AS ResultClass,
  CreatedDate, Status, Type,
  PeptideSeq AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM Assay_ResultSignalPep
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SampleID AS SubjectID, 'Sample' AS SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'ResultSqn' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM Assay_ResultSqn
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID, ID AS ResultID, 'ResultValue' AS ResultClass,
  CreatedDate, Status, Type, ValueText AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM Assay_ResultValue
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SampleID, 'Sample', ResultSetID,
  ID, ID AS ResultID, 'ResultMSQuantity' AS ResultClass,
  CreatedDate, Status, Type, CAST(Quantity AS VARCHAR) AS ResultText, NULL AS ImageSubjectID, DepartmentID
FROM AppMS_ResultMSQuantity
WHERE Status <> 'Canceled' AND Status <> 'Failed'

    VIEW: ResultContext
    Read: Department,Project
SELECT e.UserID, e.DepartmentID,
  e.ID AS SubjectID, e.EClass AS SubjectClass, e.Name AS SubjectName,
  e.Type AS SubjectType, e.Status AS SubjectStatus, e.Description AS SubjectDescription,
  r.ResultID, r.Type AS ResultType, r.Status AS ResultStatus, r.ResultClass, r.ResultText, r.ResultSetID,
  rs.ID AS RSID, rs.Name AS RSName, rs.Type AS RSType, rs.Status AS RSStatus, rs.Description AS RSDescription,
  st.ID AS STID, st.Name AS STName, st.Type AS STType, st.Status AS STStatus, st.Description AS STDescription,
  m.ID AS MethodID, m.Name AS MethodName, m.Type AS MethodType, m.Description AS MethodDescription, NULL AS ProjectID
FROM Core_V_Entity AS e
JOIN Assay_V_ResultIndex AS r ON r.SubjectID = e.ID AND r.SubjectClass = e.EClass
JOIN Assay_ResultSet AS rs ON rs.ID = r.ResultSetID
JOIN WFM_Step AS st ON st.ID = rs.OriginID
LEFT JOIN WFM_Method AS m ON m.ID = st.MethodID


    VIEW: ResultContextWithImage
    Read: Department,Project
SELECT e.UserID, e.DepartmentID,
  e.ID AS SubjectID, e.EClass AS SubjectClass, e.Name AS SubjectName,
  e.Type AS SubjectType, e.Status AS SubjectStatus, e.Description AS SubjectDescription,
  r.ResultID, r.Type AS ResultType, r.Status AS ResultStatus, r.ResultClass, r.ResultText, r.ResultSetID,
  rs.ID AS RSID, rs.Name AS RSName, rs.Type AS RSType, rs.Status AS RSStatus, rs.Description AS RSDescription,
  st.ID AS STID, st.Name AS STName, st.Type AS STType, st.Status AS STStatus, st.Description AS STDescription,
  m.ID AS MethodID, m.Name AS MethodName, m.Type AS MethodType, m.Description AS MethodDescription,
  img.ImageData, NULL AS ProjectID
FROM Core_V_Entity AS e
JOIN Assay_V_ResultIndex AS r ON r.SubjectID = e.ID AND r.SubjectClass = e.EClass
JOIN Assay_ResultSet AS rs ON rs.ID = r.ResultSetID
JOIN WFM_Step AS st ON st.ID = rs.OriginID
LEFT JOIN WFM_Method AS m ON m.ID = st.MethodID
LEFT JOIN Assay_ResultImage AS img ON img.ResultID = r.ResultID
WHERE r.ImageSubjectID IS NULL

    VIEW: InVivoResults
    Read: Department,Project
SELECT r.ID AS ResultID, r.ResultSetID,
  r.AnimalID, a.Name AS AnimalName, a.Type AS AnimalType,
  r.GroupID, ag.Name AS GroupName,
  dose.Dose, dose.Unit AS DoseUnit, smpDose.ID AS DoseSampleID, smpDose.Content AS DoseContent,
  r.Type, r.Date, r.DateTime, r.Day, r.Hour,
  r.Unit, r.ValueDecimal, r.ValueText,
  a.DepartmentID, a.OriginID, NULL AS ProjectID
FROM Assay_ResultAnimalValue AS r
LEFT JOIN PnS_Animal AS a ON a.ID = r.AnimalID AND a.Status NOT IN ('Canceled', 'Failed')
JOIN PnS_AnimalGroup AS ag ON ag.ID = r.GroupID AND ag.Status NOT IN ('Canceled', 'Failed')
LEFT JOIN PnS_AnimalGroupDose AS dose ON dose.GroupID = ag.ID
LEFT JOIN PnS_Sample AS smpDose ON smpDose.ID = dose.SampleID
WHERE r.Status NOT IN ('Canceled', 'Failed')
";
	}
}
