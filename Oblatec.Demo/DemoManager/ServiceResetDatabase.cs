/*
 * Empties chosen tables of the data model, picked either by group or by full name, using
 * truncation SQL built for the configured database engine. Both public methods filter the model's
 * tables by case-insensitive name matching. They then pass the result to one shared routine, which
 * generates a single statement and runs it on a newly created adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Model.CodeGen;
using Oblatec.Core.Settings;

namespace Oblatec.Demo.DemoManager
{
    public class ServiceResetDatabase
    {
        private readonly IDataAccessManager _dam;
        private readonly ICurrentUserAccessor _currentUserAccessor;
        private readonly OblatecSettings _settings;
        private readonly Datamodel _model;

        public ServiceResetDatabase(IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor, OblatecSettings settings, Datamodel model)
        {
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
            _settings = settings;
            _model = model;
        }

        public void ResetGroups(List<string> groups)
        {
            // A table is kept if its group equals any entry, ignoring case; an empty list selects
            // no tables.
            ResetTables(_model.Tables.Where(t => groups.Any(g => t.Group.Equals(g, StringComparison.InvariantCultureIgnoreCase))));
        }

        public void ResetFullTables(List<string> tables)
        {
            ResetTables(_model.Tables.Where(t => tables.Any(ft => t.FullName.Equals(ft, StringComparison.InvariantCultureIgnoreCase))));
        }

        private void ResetTables(IEnumerable<Datamodel.Table> tables)
        {
            IDatamodelCodegenDatabase dbCodegen = null;
            // A generator is chosen only for the exact, case-sensitive values SQLITE and
            // SQLSERVER.
            switch (_settings.Database.DBMS)
            {
                case "SQLITE":
                    dbCodegen = new DatamodelCodegenSqlite(_settings);
                    break;

                case "SQLSERVER":
                    dbCodegen = new DatamodelCodegenSqlServer(_settings);
                    break;
            }

            // The adapter is disposed once the statement has run, even if execution throws.
            using (IDatabaseAdapter da = _dam.CreateAdapter())
            {
                // The table named Core_Sequence is never passed on, so its rows stay, and an empty
                // statement is skipped.
                string sql = dbCodegen.TruncateTables(tables.Where(t => t.FullName != "Core_Sequence"));
                if (!string.IsNullOrEmpty(sql))
                    da.ExecuteNonQuery(sql);
            }
        }

    }
}
