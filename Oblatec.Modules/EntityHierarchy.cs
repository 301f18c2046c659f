/*
 * Loads an entity and its related entities as a tree of NodeInfo objects by running a recursive
 * SQL query against the entity's table and then linking the returned rows in memory. LoadData
 * picks the shape by entity class: experiments, steps and samples follow a ParentID column on the
 * table itself down to descendants. Plates and result sets use a link table named after the table
 * with a Parent suffix, fetched once downward and once upward. Every query feeds GetHierarchy,
 * which turns rows into nodes keyed by ID and joins them through their Children or Parents lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Modules
{
    public class EntityHierarchy
    {
        readonly IDataAccessManager _dam;
        readonly Datamodel _model;

        public EntityHierarchy(IDataAccessManager dam, Datamodel model)
        {
            _dam = dam;
            _model = model;
        }

        #region APIs --------------------------------------------------------------------

        // Querying hierarchy required is specific in specific ways:
        // 
        // Experiment: one child hierarchy
        // Step:       one child hierarchy
        // Sample:     one child hierarchy
        // Plate:      two-way hierarchy
        // ResultSet:  two-way hierarchy
        //
        public NodeInfo LoadData(string entityClass, string id)
        {
            // Matching ignores case, so "Plate" and "PLATE" both take the two-way path; the
            // original string, not the lowered one, is passed on and stored as EClass on every
            // node.
            switch (entityClass.ToLowerInvariant())
            {
                case "experiment":
                case "step":
                case "sample":
                    return Load1WayHierarchy(entityClass, id);
                case "plate":
                case "resultset":
                    return Load2WayHierarchy(entityClass, id);
                default:
                    throw new Exception("Cannot load hierarchy info for: " + entityClass);
            }
        }

        #endregion

        #region ONE-WAY hierarchy

        // One-way hierarchies are trivial:

        private NodeInfo Load1WayHierarchy(string entityClass, string rootID)
        {
            var table = _model.FindTable(entityClass);
            return GetSimpleChildHierarchy(table, entityClass, rootID);
        }

        private NodeInfo GetSimpleChildHierarchy(Datamodel.Table table, string entityClass, string rootID)
        {
            // The anchor row is the root with its own ParentID, and each step adds rows whose
            // ParentID equals an ID already found, so the result is the root plus all its
            // descendants; the root's ParentID points outside the result, which GetHierarchy
            // allows only for the root.
            return GetHierarchy(entityClass, rootID,
                $@"
WITH Children (ParentID, ChildID, Type)
AS (
  SELECT r.ParentID, r.ID, r.Type
    FROM {table.FullName} AS r
   WHERE r.ID = @ID

  UNION ALL

  SELECT c.ParentID, c.ID, c.Type
    FROM {table.FullName} AS c
         JOIN Children AS cs ON c.ParentID = cs.ChildID
)
SELECT cs.ParentID, entity.ID, entity.Name, entity.Type, entity.Status, entity.Version
  FROM Children AS cs
       JOIN {table.FullName} AS entity ON entity.ID = cs.ChildID
");
        }

        #endregion

        #region TWO-WAY hierarchy

        // Two-way hiearchy means that we query both parent and children

        private NodeInfo Load2WayHierarchy(string entityClass, string rootID)
        {
            var table = _model.FindTable(entityClass);
            // Both queries build separate NodeInfo objects for the root; only the child query's
            // root is returned, and it takes over the parent root's Parents list.
            var childHierarchy = GetChildHierarchy(table, entityClass, rootID);
            var parentHierarchy = GetParentHierarchy(table, entityClass, rootID);

            // Add the root ancestor to the child hierarchy as a parent

            childHierarchy.Parents.AddRange(parentHierarchy.Parents);

            return childHierarchy;
        }

        #endregion

        #region Child Hierarchy ----------------------------------------------
        //
        // Large hierarchies can have "parallel" versions, where a child entity has multiple parents

        private NodeInfo GetChildHierarchy(Datamodel.Table table, string entityClass, string rootID)
        {
            return GetHierarchy(entityClass, rootID,
                $@"
WITH ParentChild (ParentID, ChildID, Type)
AS (
  SELECT CAST(NULL AS VARCHAR(30)), r.ID, r.Type
  FROM {table.FullName} AS r
  WHERE r.ID = @ID

  UNION ALL

  SELECT ep.ParentID, c.ID, c.Type
  FROM {table.FullName} AS c
  JOIN {table.FullName}Parent AS ep ON ep.ChildID = c.ID
  JOIN ParentChild AS pc ON ep.ParentID = pc.ChildID
)
SELECT pc.ParentID, entity.ID, entity.Name, entity.Type, entity.Status, entity.Version
FROM ParentChild AS pc
LEFT JOIN {table.FullName} AS entity ON entity.ID = pc.ChildID
ORDER BY pc.ParentID, entity.ID
");
        }

        #endregion

        #region Parent Hierarchy ----------------------------------------------

        private NodeInfo GetParentHierarchy(Datamodel.Table table, string entityClass, string rootID)
        {
            // Columns are swapped compared with the child query: the first column is the child
            // side of each link and the joined entity is the parent, so NodeInfo.ParentID here
            // holds the child a node was reached from. Example: with links A parent of R and B
            // parent of A, rows come back as (NULL, R), (R, A), (A, B), and setParents gives
            // R.Parents = [A] and A.Parents = [B].
            return GetHierarchy(
                entityClass,
                rootID,
                $@"
WITH ParentChild (ParentID, ChildID, Type)
AS (
  SELECT r.ID, CAST(NULL AS VARCHAR(30)), r.Type
    FROM {table.FullName} AS r
   WHERE r.ID = @ID

  UNION ALL

  SELECT ep.ParentID, ep.ChildID, p.Type
    FROM {table.FullName} AS p
         JOIN {table.FullName}Parent AS ep ON ep.ParentID = p.ID
         JOIN ParentChild AS pc ON ep.ChildID = pc.ParentID
)
SELECT pc.ChildID, entity.ID, entity.Name, entity.Type, entity.Status, entity.Version
  FROM ParentChild AS pc
       LEFT JOIN {table.FullName} AS entity ON entity.ID = pc.ParentID
ORDER BY pc.ParentID, entity.ID
",
                setParents: true);
        }

        #endregion

        #region Query -------------------------------------------------------------

        private NodeInfo GetHierarchy(string entityClass, string rootID, string sql, bool setParents = false)
        {
            // nodes keeps every row in read order, duplicates included, for the linking pass; dict
            // holds one node per ID and is what links point to.
            var nodes = new List<NodeInfo>();
            var dict  = new Dictionary<string, NodeInfo>();

            using (var db = _dam.CreateAdapter())
            {
                using (var reader = db.ExecuteReader(sql, "@ID", rootID))
                {
                    while (reader.Read())
                    {
                        // Columns are read by position, so every query must return link ID, ID,
                        // Name, Type, Status and Version in that order; only the first is read
                        // with a null-tolerant call.
                        var node = new NodeInfo
                        {
                            ParentID = reader.GetStringOrNull(0),
                            EClass   = entityClass,
                            ID       = reader.GetString(1),
                            Name     = reader.GetString(2),
                            Type     = reader.GetString(3),
                            Status   = reader.GetString(4),
                            Version  = reader.GetInt32(5)
                        };
                        // An ID reached along more than one path is read several times; the first
                        // copy stands for it under every parent, so each branch has its descendants.
                        dict.TryAdd(node.ID, node);
                        nodes.Add(node);
                    }
                }
            }

            // Correlate parent-child relationships

            foreach (var node in nodes)
            {
                // A row whose link ID is in the result gets attached; a NULL or outside link ID is
                // accepted only for the root, and any other such row throws.
                if (node.ParentID != null && dict.ContainsKey(node.ParentID))
                {
                    var links = setParents ? dict[node.ParentID].Parents : dict[node.ParentID].Children;
                    // The same ID under the same parent can arrive along several paths; this check
                    // links it once.
                    if (!links.Contains(dict[node.ID]))
                        links.Add(dict[node.ID]);
                }
                else if (node.ID != rootID)
                {
                    throw new Exception("Missing node for: " + node.ID + " (" + node.ParentID + ")");
                }
            }

            // If no row came back for rootID, for example an unknown ID, this lookup throws
            // KeyNotFoundException.
            return dict[rootID];
        }

        #endregion

        public class NodeInfo
        {
            public string        EClass   { get; set; }
            public string        ID       { get; set; }
            public string        Name     { get; set; }
            public string        ParentID { get; set; }
            public string        Type     { get; set; }
            public string        Status   { get; set; }
            public int           Version  { get; set; }

            /// <summary>
            /// Both lists start empty so linking can append without null checks; a one-way load
            /// fills only Children.
            /// </summary>
            public List<NodeInfo> Parents { get; set; } = new List<NodeInfo>();
            public List<NodeInfo> Children  { get; set; } = new List<NodeInfo>();

            public NodeInfo()
            {
            }
        }
    }
}
