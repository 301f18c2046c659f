/*
 * Produces SQL view definitions as text, partly as fixed constants and partly generated from the
 * data model and the instance settings. Two constants are DROP VIEW IF EXISTS / CREATE VIEW
 * scripts with SQL_STATEMENT_SEPARATOR markers between the statements. The others start with
 * GROUP, VIEW and Read header lines, followed by a SELECT body. EntityIndex and AuditTrail walk
 * the model's tables and emit one SELECT per flagged table with a fixed column list. They ask
 * AddColumn for each optional column, so absent ones become NULL, and join the SELECTs with UNION.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Settings;

namespace Oblatec.Core.DataAccess.Queries
{
public class DBViewsCore
{
    /// <summary>
    /// Drops and recreates a view over PnS_Sample that exposes UserID and DepartmentID with each
    /// row. Dropping with IF EXISTS first lets the script run again when the view already exists.
    /// </summary>
    public const string TestRlsDepartment = @"
DROP VIEW IF EXISTS Test_D_TestRlsSamples
SQL_STATEMENT_SEPARATOR

CREATE VIEW Test_D_TestRlsSamples AS
SELECT ID, UserID, DepartmentID, Name, Description
FROM PnS_Sample

SQL_STATEMENT_SEPARATOR
";

    /// <summary>
    /// Lists every collection item with the details of the entity it points to, matched on both
    /// entity class and ID. An item whose entity has no row in Core_V_Entity is left out by the
    /// inner join, and SortIndex is passed through unchanged.
    /// </summary>
    public const string CollectionContent = @"
DROP VIEW IF EXISTS Core_D_CollectionContent
SQL_STATEMENT_SEPARATOR

CREATE VIEW Core_D_CollectionContent AS
SELECT i.CollectionID, i.SortIndex, e.ID, e.Name, e.EClass, e.Type, e.Status, e.UserID, e.DepartmentID
FROM Core_CollItem AS i
JOIN Core_V_Entity AS e ON e.EClass = i.EntityClass AND e.ID = i.EntityID

SQL_STATEMENT_SEPARATOR
";

    /// <summary>
    /// Collects audit records that trace to an experiment: its own history, plus files, notes,
    /// steps, samples, plates, approvals, signatures, result sets and result values reached through
    /// steps or result sets, and events logged on experiments or result sets. Each branch yields
    /// eleven columns in one order (ID, ExperimentID, Record, AuditID, Operation, Utc, UserID,
    /// Status, Version, Type, Comment), since UNION matches by position, takes names from the first
    /// branch and drops duplicate rows. The LEFT JOINs to Log_AuditEvent on class, ID and version
    /// attach that exact version's report as Comment and keep rows without one.
    /// </summary>
    public  const string AuditTrailQuery = @"

GROUP: Audit
    VIEW: AuditExperiment
    Read: Admin,DataManager
SELECT
    e.ID,
    e.ID AS ExperimentID,
    'Experiment' AS Record,
    e.AuditID, e.AuditOp AS Operation, e.ModifiedUtc AS Utc, e.ModifiedBy AS UserID, e.Status, e.Version, e.Type,
    ae.Report AS Comment
FROM Audit.WFM_Experiment e
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Experiment' AND ae.SubjectID = e.ID AND ae.SubjectVersion = e.Version
/* FILES */
UNION
SELECT
    f.ID,
    e.ID AS ExperimentID,
    'File' AS Record,
    f.AuditID, f.AuditOp AS Operation, f.ModifiedUtc AS Utc, f.ModifiedBy AS UserID, f.Status, f.Version, f.Type,
    ae.Report AS Comment
FROM dbo.WFM_Experiment e
JOIN Audit.Core_File f ON f.SubjectClass = 'Experiment' AND f.SubjectID = e.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'File' AND ae.SubjectID = f.ID AND ae.SubjectVersion = f.Version
UNION
SELECT
    f.ID,
    s.ExperimentID,
    'File' AS Record,
    f.AuditID, f.AuditOp AS Operation, f.ModifiedUtc AS Utc, f.ModifiedBy AS UserID, f.Status, f.Version, f.Type,
    ae.Report AS Comment
FROM dbo.Assay_ResultSet rs
JOIN Audit.Core_File f ON f.SubjectClass = 'ResultSet' AND f.SubjectID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'File' AND ae.SubjectID = f.ID AND ae.SubjectVersion = f.Version
UNION
SELECT
    f.ID,
    s.ExperimentID,
    'File' AS Record,
    f.AuditID, f.AuditOp AS Operation, f.ModifiedUtc AS Utc, f.ModifiedBy AS UserID, f.Status, f.Version, f.Type,
    ae.Report AS Comment
FROM dbo.Assay_ResultSet rs
JOIN Audit.Core_File f ON f.ResultSetID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'File' AND ae.SubjectID = f.ID AND ae.SubjectVersion = f.Version
/* NOTES */
UNION
SELECT
    n.ID,
    e.ID AS ExperimentID,
    'Note' AS Record,
    n.AuditID, n.AuditOp AS Operation, n.ModifiedUtc AS Utc, n.ModifiedBy AS UserID, n.Status, n.Version, n.Type,
    ae.Report AS Comment
FROM dbo.WFM_Experiment e
JOIN Audit.Core_Note n ON n.SubjectClass = 'Experiment' AND n.SubjectID = e.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Note' AND ae.SubjectID = n.ID AND ae.SubjectVersion = n.Version
UNION
SELECT
    n.ID,
    s.ExperimentID,
    'Note' AS Record,
    n.AuditID, n.AuditOp AS Operation, n.ModifiedUtc AS Utc, n.ModifiedBy AS UserID, n.Status, n.Version, n.Type,
    ae.Report AS Comment
FROM dbo.WFM_Step s
JOIN Audit.Core_Note n ON n.SubjectClass = 'Step' AND n.SubjectID = s.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Note' AND ae.SubjectID = n.ID AND ae.SubjectVersion = n.Version
WHERE s.ExperimentID IS NOT NULL
UNION
SELECT
    n.ID,
    s.ExperimentID,
    'Note' AS Record,
    n.AuditID, n.AuditOp AS Operation, n.ModifiedUtc AS Utc, n.ModifiedBy AS UserID, n.Status, n.Version, n.Type,
    ae.Report AS Comment
FROM dbo.Assay_ResultSet rs
JOIN Audit.Core_Note n ON n.SubjectClass = 'ResultSet' AND n.SubjectID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Note' AND ae.SubjectID = n.ID AND ae.SubjectVersion = n.Version
/* STEPS */
UNION
SELECT
    s.ID,
    s.ExperimentID,
    'Step' AS Record,
    s.AuditID, s.AuditOp AS Operation, s.ModifiedUtc AS Utc, s.ModifiedBy AS UserID, s.Status, s.Version, s.Type,
    ae.Report AS Comment
FROM Audit.WFM_Step s 
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Step' AND ae.SubjectID = s.ID AND ae.SubjectVersion = s.Version
WHERE s.ExperimentID IS NOT NULL
/* SAMPLES */
UNION
SELECT
    sa.ID,
    s.ExperimentID,
    'Sample' AS Record,
    sa.AuditID, sa.AuditOp AS Operation, sa.ModifiedUtc AS Utc, sa.ModifiedBy AS UserID, sa.Status, sa.Version, sa.Type,
    ae.Report AS Comment
FROM Audit.PnS_Sample sa
JOIN dbo.WFM_Step s ON s.ID = sa.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Sample' AND ae.SubjectID = sa.ID AND ae.SubjectVersion = sa.Version
/* PLATES */
UNION
SELECT
    p.ID,
    s.ExperimentID,
    'Plate' AS Record,
    p.AuditID, p.AuditOp AS Operation, p.ModifiedUtc AS Utc, p.ModifiedBy AS UserID, p.Status, p.Version, p.Type,
    ae.Report AS Comment
FROM Audit.PnS_Plate p
JOIN dbo.WFM_Step s ON s.ID = p.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Plate' AND ae.SubjectID = p.ID AND ae.SubjectVersion = p.Version
/* APPROVALS */
UNION
SELECT
    ap.ID,
    ap.ExperimentID,
    'Approval' AS Record,
    ap.AuditID, ap.AuditOp AS Operation, ap.ModifiedUtc AS Utc, ap.ModifiedBy AS UserID, ap.Status, ap.Version, ap.Type,
    ae.Report AS Comment
FROM Audit.WFM_Approval ap
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Approval' AND ae.SubjectID = ap.ID AND ae.SubjectVersion = ap.Version
UNION
SELECT
    NULL AS ID,
    ap.ExperimentID,
    'Approval' AS Record,
    aps.AuditID, aps.AuditOp AS Operation, aps.ModifiedUtc AS Utc, aps.ModifiedBy AS UserID, NULL AS Status, aps.Version, '' AS Type,
    ae.Report AS Comment
FROM Audit.WFM_ApprovalSignature aps
JOIN dbo.WFM_Approval ap ON aps.ApprovalID = ap.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'ApprovalSignature' AND ae.SubjectID = aps.ID AND ae.SubjectVersion = aps.Version
/* ResultSets */
UNION
SELECT
    rs.ID,
    s.ExperimentID,
    'ResultSet' AS TyRecordpe,
    rs.AuditID, rs.AuditOp AS Operation, rs.ModifiedUtc AS Utc, rs.ModifiedBy AS UserID, rs.Status, rs.Version, rs.Type,
    ae.Report AS Comment
FROM dbo.WFM_Step s
JOIN Audit.Assay_ResultSet rs ON rs.OriginID = s.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'ResultSet' AND ae.SubjectID = rs.ID AND ae.SubjectVersion = rs.Version
WHERE s.ExperimentID IS NOT NULL
/* RESULT_VALUES */
UNION
SELECT
    rv.ID,
    s.ExperimentID,
    'ResultValue' AS Record,
    rv.AuditID, rv.AuditOp AS Operation, rv.ModifiedUtc AS Utc, rv.ModifiedBy AS UserID, rv.Status, rv.Version, rs.Type,
    ae.Report AS Comment
FROM dbo.Assay_ResultSet rs
JOIN Audit.Assay_ResultValue rv ON rv.ResultSetID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'ResultValue' AND ae.SubjectID = rv.ID AND ae.SubjectVersion = rv.Version
/* EVENTS */
UNION
SELECT
    ae.ID,
    s.ExperimentID,
    'AuditEvent' AS Record,
    NULL AS AuditID, 'I' AS Operation, ae.CreatedUtc AS Utc, ae.CreatedBy AS UserID, NULL AS Status, NULL AS Version, ae.Type,
    NULL AS Comment
FROM dbo.Assay_ResultSet rs
JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'ResultSet' AND ae.SubjectID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
UNION
SELECT
    ae.ID,
    e.ID AS ExperimentID,
    'AuditEvent' AS Record,
    NULL AS AuditID, 'I' AS Operation, ae.CreatedUtc AS Utc, ae.CreatedBy AS UserID, NULL AS Status, NULL AS Version, ae.Type,
    NULL AS Comment
FROM dbo.WFM_Experiment e
JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Experiment' AND ae.SubjectID = e.ID
";

    /// <summary>
    /// Builds the Core Entity view: one SELECT per table with IsInEntityIndex set, joined with
    /// UNION. ID, CreatedUtc, CreatedBy and UserID are written by name, so every indexed table
    /// needs them, while the other columns go through AddColumn and become NULL when missing. The
    /// column order in each branch is URI, ID, EClass, CreatedUtc, CreatedBy, ModifiedUtc,
    /// ModifiedBy, Name, ExternalURI, ExternalID, Type, Status, Description, DepartmentID,
    /// Searchables, UserID. With no flagged tables the result is only the header.
    /// </summary>
    public static string EntityIndex(Datamodel model, OblatecSettings settings)
    {
        // the search view
        StringBuilder s = new StringBuilder();
        s.AppendLine(@"
GROUP: Core
    VIEW: Entity
    Read: All
");

        var lines = new List<string>();
        foreach (var t in model.Tables.Where(x => x.IsInEntityIndex))
        {
            // URI is the URIBase text plus a colon, joined in SQL to the row's ID, so with URIBase
            // 'lab' and ID 'S1' it reads 'lab:S1'. EClass is the table's Name as a quoted literal.
            var l = new StringBuilder("SELECT '"+settings.Instance.URIBase+":' + ID AS URI, ID, '" + t.Name + "' AS EClass, CreatedUtc, CreatedBy, ");
            // A table without a ModifiedUtc column reports CreatedUtc under the ModifiedUtc name;
            // the fallback is chosen per table from its columns, not per row from NULL values.
            // Every AddColumn result ends in a comma and a space, so the list stays well formed up
            // to Searchables.
            l.Append(AddColumn(t, "ModifiedUtc", "CreatedUtc"));
            l.Append(AddColumn(t, "ModifiedBy", "CreatedBy"));
            l.Append(AddColumn(t, "Name"));
            l.Append(AddColumn(t, "ExternalURI"));
            l.Append(AddColumn(t, "ExternalID"));
            l.Append(AddColumn(t, "Type"));
            l.Append(AddColumn(t, "Status"));
            l.Append(AddColumn(t, "Description"));
            l.Append(AddColumn(t, "DepartmentID"));

            // This builds the Searchables expression, for example "COALESCE(CAST(Name AS
            // NVARCHAR), '') + COALESCE(CAST(Barcode AS NVARCHAR), '')" when those two columns are
            // marked searchable.
            var searchables = new List<string>();
            foreach (var column in t.Columns.Where(c => c.Searchable))
            {
                // Each searchable column is cast to NVARCHAR so that columns of different types
                // can be joined with +. A NULL column adds an empty text, so the others are still
                // found.
                searchables.Add("COALESCE(CAST(" + column.Name + " AS NVARCHAR), '')");
            }

            // A typed NULL keeps a Searchables column in every branch, so tables with no
            // searchable columns still line up in the UNION.
            if (searchables.Count == 0) searchables.Add("CAST(NULL AS NVARCHAR)");
            l.Append(string.Join(" + ", searchables) + " AS Searchables,");

            l.Append("UserID FROM " + t.FullName);
            lines.Add(l.ToString());
        }

        // UNION joins the branches by position, so each table's SELECT must list the same columns
        // in the same order; it also removes duplicate rows.
        s.AppendLine(string.Join(" UNION ", lines));

        return s.ToString();
    }

    /// <summary>
    /// Returns one select-list entry: the first of columnName and fallBackColumnName that the table
    /// has, aliased to alias (default columnName) and qualified with prefix. If neither exists, it
    /// returns NULL under the alias. For a table with CreatedUtc but no ModifiedUtc, AddColumn(t,
    /// "ModifiedUtc", "CreatedUtc", "Utc", "e") gives "e.CreatedUtc AS Utc, ". Names are compared
    /// with ==, so case must match.
    /// </summary>
    private static string AddColumn(Datamodel.Table table, string columnName, string fallBackColumnName = null, string alias = null, string prefix = null)
    {
        prefix = prefix == null ? "" : prefix + ".";
        if (alias == null) alias = columnName;
        if (table.Columns.Any(x => x.Name == columnName)) return prefix + columnName + " AS " + alias + ", ";
        if (fallBackColumnName != null && table.Columns.Any(x => x.Name == fallBackColumnName))
            return prefix + fallBackColumnName + " AS " + alias + ", ";
        // The NULL placeholder carries no prefix, and the alias keeps the column name the same
        // across UNION branches.
        return "NULL AS " + alias + ", ";
    }

    /// <summary>
    /// Returns fixed name/value rows with URI, ID, EntityClass, Name and Value columns. They hold a
    /// sample's CellCloneID and its clone's name, that name copied onto the sample's origin step,
    /// that step's experiment and each step taking the sample as input, and each experiment's
    /// StudyNo. The first branch keeps samples with no CellCloneID, with Value NULL, while the name
    /// branches drop them through the inner join to Bio_CellClone. The trailing -- lines are part
    /// of the emitted SQL text.
    /// </summary>
    public static string EntityAttribute(OblatecSettings settings)
    {
        var s = @"
GROUP: Core
    VIEW: EntityAttribute
    Read: All
-- CellCloneID to Sample
SELECT '"+settings.Instance.URIBase+@":' + smp.ID AS URI, smp.ID, 'Sample' AS EntityClass,
  'CellCloneID' AS Name, smp.CellCloneID AS Value
FROM PnS_Sample AS smp

-- CellClone Name to Sample
UNION 
SELECT '"+settings.Instance.URIBase+@":' + smp.ID AS URI, smp.ID, 'Sample' AS EntityClass,
  'CellCloneName' AS Name, cc.Name AS Value
FROM PnS_Sample AS smp
JOIN Bio_CellClone AS cc ON cc.ID = smp.CellCloneID

-- CellClone Name to Sample Origin Experiment
UNION 
SELECT '"+settings.Instance.URIBase+@":' + step.ExperimentID AS URI, step.ExperimentID AS ID, 'Experiment' AS EntityClass,
  'CellCloneName' AS Name, cc.Name AS Value
FROM PnS_Sample AS smp
JOIN Bio_CellClone AS cc ON cc.ID = smp.CellCloneID
JOIN WFM_Step AS step ON step.ID = smp.OriginID

-- CellClone Name to Sample Origin Step
UNION 
SELECT '"+settings.Instance.URIBase+@":' + smp.OriginID AS URI, smp.OriginID AS ID, 'Step' AS EntityClass,
  'CellCloneName' AS Name, cc.Name AS Value
FROM PnS_Sample AS smp
JOIN Bio_CellClone AS cc ON cc.ID = smp.CellCloneID

-- CellClone Name to Sample Use Step
UNION 
SELECT '"+settings.Instance.URIBase+@":' + si.StepID AS URI, si.StepID AS ID, 'Step' AS EntityClass,
  'CellCloneName' AS Name, cc.Name AS Value
FROM PnS_Sample AS smp
JOIN WFM_StepInput AS si ON si.EntityID = smp.ID AND si.EntityClass = 'Sample'
JOIN Bio_CellClone AS cc ON cc.ID = smp.CellCloneID

-- StudyNo to Experiment
UNION 
SELECT '"+settings.Instance.URIBase+@":' + e.ID AS URI, e.ID AS ID, 'Experiment' AS EntityClass,
  'StudyNo' AS Name, e.StudyNo AS Value
FROM WFM_Experiment AS e
-- CellClone =>
--    Experiment
--    Step
--    Plate
--    Plasmid
--    Compound
--    Sample
--    (XRef)
--    (Attribute Value)

-- Compound =>
--    Experiment
--    Step
--    Plate
--    Plasmid
--    Sample
--    Primer
--    (XRef)
--    (Attribute Value)
--    AbChains
";
        return s;
    }
    
    /// <summary>
    /// Builds the Audit AuditEntity view: one SELECT per table with DoAudit set, reading that
    /// table's history from the Audit schema, joined with UNION. Each branch lists AuditID,
    /// Operation, ID, Utc, UserID, Status, Version, Type, Record and Comment. A table with no ID
    /// column gets NULL as ID. The event report is joined as Comment only when the table has a
    /// string ID and a Version column; otherwise Comment is NULL.
    /// </summary>
    internal static string AuditTrail(Datamodel model, OblatecSettings settings)
    {
        var s = new StringBuilder();
        s.AppendLine(@"
GROUP: Audit
    VIEW: AuditEntity
    Read: Admin,DataManager
");

        var Lines = new List<string>();
        foreach (var t in model.Tables.Where(x => x.DoAudit))
        {
            var l = new StringBuilder("SELECT e.AuditID, e.AuditOp AS Operation, ");
            var c = t.Columns.FirstOrDefault(x => x.Name == "ID");
            var cVer = t.Columns.FirstOrDefault(x => x.Name == "Version");
            bool isStrPk = c != null && c.ClrType == "string";
            if (c == null)
            {
                l.Append("NULL AS ID,");
            }
            else
            {
                if (c.ClrType == "string")
                {
                    l.Append("e.ID,");
                }
                else
                {
                    // A non-string ID is cast to text so every branch gives a text ID; an integer
                    // ID of 7 becomes '7'.
                    l.Append("CAST(e.ID AS VARCHAR(30)) AS ID,");
                }
            }
            // Utc and UserID take the modified columns and fall back to the created ones when a
            // table lacks them, qualified with the audit table alias e.
            l.Append(AddColumn(t, "ModifiedUtc", "CreatedUtc", "Utc", "e"));
            l.Append(AddColumn(t, "ModifiedBy", "CreatedBy", "UserID", "e"));
            l.Append(AddColumn(t, "Status", null, null, "e"));
            l.Append(AddColumn(t, "Version", null, null, "e"));
            l.Append(AddColumn(t, "Type", null, null, "e"));
            l.Append("'" + t.Name + "' AS Record,");
            l.Append(isStrPk && cVer != null ? "ae.Report AS Comment " : "NULL AS Comment ");
            l.AppendLine("FROM Audit." + t.FullName + " e");
            // The LEFT JOIN keeps audit rows that have no matching event, with a NULL Comment.
            // Matching on version ties each event to the history row of the same version.
            if (isStrPk && cVer != null)
            {
                l.AppendLine("LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = '" + t.Name + "' AND ae.SubjectID = e.ID AND ae.SubjectVersion = e.Version");
            }
            Lines.Add(l.ToString());
        }

        s.AppendLine(string.Join(" UNION ", Lines));

        return s.ToString();
    }
}
}
