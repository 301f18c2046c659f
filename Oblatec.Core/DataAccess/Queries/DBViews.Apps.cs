/*
 * Defines one FACS view as DDL text. It lists each tube's population counts and parent
 * percentages, with DepartmentID taken from the tube's result set.
 */
using System;

namespace Oblatec.Core.DataAccess.Queries
{
    public class DBViewsApps
    {
        public const string DDL = @"
GROUP: AppFACS
    VIEW: FACSResults
    Read: Department
    SELECT rs.DepartmentID, tu.ResultSetID, tu.SampleID, tu.Name AS TubeName, cou.Count, cou.PctParent, pop.id AS PopulationID, pop.Name, pop.Lineage
    FROM AppFACS_ResultFACSTube AS tu
    JOIN AppFACS_ResultFACSCount AS cou ON cou.TubeID = tu.ID
    JOIN AppFACS_ResultFACSPopulation AS pop ON pop.ID = cou.PopulationID
    JOIN Assay_ResultSet AS rs ON rs.ID = tu.ResultSetID
";
    }
}
