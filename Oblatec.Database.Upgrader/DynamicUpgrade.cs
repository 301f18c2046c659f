/*
 * Brings an existing database in line with a datamodel by running generated DDL for the tables,
 * columns, sequences and column changes in a precomputed difference set, then records those
 * changes as AuditEvent rows. Execute sends each script through the adapter in a fixed order and
 * ends by calling CreateAuditEvents, which inserts the changelog. The four fields are set once in
 * the constructor and shared by both methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Model.CodeGen;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Database.Upgrader
{
	public class DynamicUpgrade
	{
		readonly IDatabaseAdapter _adapter;
		readonly DatamodelDifferences _differences;
		readonly Datamodel _model;
		readonly IDatamodelCodegenDatabase _codegen;

		/// <summary>
		/// Creates a DynamicUpgrade used with the specified adapter, code generator, differences and model
		/// </summary>
		public DynamicUpgrade(IDatabaseAdapter adapter, IDatamodelCodegenDatabase codegen, DatamodelDifferences differences, Datamodel model)
		{
			_adapter = adapter;
			_differences = differences;
			_model = model;
			_codegen = codegen;
		}

		/// <summary>
		/// Execute the upgrade
		/// </summary>
		public void Execute()
		{
			// ToList fixes the missing tables once, so the same list feeds table, audit-table,
			// trigger and sequence generation.
			var missingTables = _differences.MissingTables.ToList();
			string ddl = _codegen.GenerateTables(missingTables) +
						 _codegen.GenerateAuditTables(missingTables) +
						 _codegen.GenerateAuditTriggers(missingTables);

			// The three scripts are concatenated and sent as one batch, with base tables ahead of
			// their audit tables and triggers.
			_adapter.ExecuteMultiStatementSql(ddl);

			if (missingTables.Any(t => t.FullName == "WFM_Approval...")) //hacky hardcode for the approval rename
			{
				_adapter.ExecuteMultiStatementSql(UPGRADE_APPROVAL_SQL);
			}

			_adapter.ExecuteMultiStatementSql(_codegen.GenerateMissingColumns(_differences));
			
			// must generate the triggers for the missing columns before the sequences are
			// recreated
			// generate the triggers for the new columns in tables that already existed
			var tablesWithNewColumns = _differences.MissingColumns.Select(c => c.Table).Distinct().ToList();
			// Distinct gives each table once even when several of its columns were added; two new
			// columns in one table yield a single trigger script for it.
			_adapter.ExecuteMultiStatementSql(_codegen.GenerateAuditTriggers(tablesWithNewColumns));

			_adapter.ExecuteMultiStatementSql(_codegen.UpsertSequences(missingTables));
			_adapter.ExecuteMultiStatementSql(_codegen.UpsertSequences(_differences.MissingSequences));

			// Only changes whose primary key flag is equal on both sides are altered; pairs where
			// it differs are left out of this script but are still logged by CreateAuditEvents.
			var changedColumns = _differences.DifferentColumns.Where(x => x.Item1.Database.IsPrimaryKey == x.Item2.Database.IsPrimaryKey);
			_adapter.ExecuteMultiStatementSql(_codegen.GenerateAlterColumns(changedColumns.ToList()));

			//create new audit tables
			_adapter.ExecuteMultiStatementSql(_codegen.GenerateAuditTables(_model.Tables));

			CreateAuditEvents();
		}

		void CreateAuditEvents()
		{
			// Without missing tables, missing columns or changed columns nothing is logged;
			// missing sequences alone add no entries.
			if (_differences.MissingTables.Count == 0 && _differences.MissingColumns.Count == 0 && _differences.DifferentColumns.Count == 0)
				return;

			var auditEventTable = _model.FindTable("AuditEvent");

			// The first entry is a summary row, so the changelog holds one more row than the
			// differences; two new tables and three new columns give six rows.
			var changelog = new List<DynamicEntity>()
			{
				new DynamicEntity(auditEventTable, DynamicEntity.EntityState.New)
					{
		                {"Type", ""},
						{"Report", "Database dynamically upgraded"},
						{"Content", "missing"}
					},
			};

			changelog.AddRange(_differences.MissingTables.Select(t =>
				new DynamicEntity(auditEventTable, DynamicEntity.EntityState.New)
				{
					{"Type", "DB_NewTable"},
					{"Report", "New Table:\n" + t + ":\n\t" + string.Join("\n\t", t.Columns.Select(c => c.ToString()))}
				}));

			changelog.AddRange(_differences.MissingColumns.Select(c =>
				new DynamicEntity(auditEventTable, DynamicEntity.EntityState.New)
				{
					{"Type", "DB_NewColumn"},
					{"Report", "New Column in Table " + c.Table + ": " + c}
				}));

			changelog.AddRange(_differences.DifferentColumns.Select(c =>
				new DynamicEntity(auditEventTable, DynamicEntity.EntityState.New)
				{
					{"Type", "DB_ChangedColumn"},
					{"Report", "Changed Column in Table " + c.Item1.Table + ": from: \n\t" + c.Item1 + "\nto\n\t" + c.Item2}
				}));
			

			//creates
			var ids = _adapter.CreateIDs(new List<CreatedIDs> {new CreatedIDs {Count = changelog.Count, SequenceID = "AuditEventID"}});
			// Date and time are read before the loop, so every entry carries the same values.
			var date = Now.Date;
			var utc = Now.Utc;
			for (int i = 0; i < changelog.Count; i++)
			{
				var entity = changelog[i];
				// A single block of changelog.Count IDs was requested from the AuditEventID
				// sequence; entry i takes the i-th ID, and SortIndex keeps the list order.
				entity.ID = ids[0].Get(i);
				entity["SortIndex"] = i;
				entity["CreatedDate"] = date;
				entity["CreatedUtc"] = utc;
				entity["CreatedBy"] = "[OblatecDbUpgrader]";
				entity["UserID"] = "[OblatecDbUpgrader]";
			}

			_adapter.InsertEntities(changelog);

		}

		static string UPGRADE_APPROVAL_SQL =
@"
/* Transfer data from Approval table SQL  */

";
	}
}
