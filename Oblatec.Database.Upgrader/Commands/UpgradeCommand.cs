using System.Linq;
using Oblatec.Core.Common;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Model.CodeGen;
using Oblatec.Core.Settings;
using Oblatec.Infrastructure.Authentication;

namespace Oblatec.Database.Upgrader.Commands
{
    /// <summary>
    /// Brings the database to the model: an empty database is initialised by the code generator of
    /// its DBMS, an existing one is compared with the model and upgraded by DynamicUpgrade, which
    /// records its AuditEvent rows; the views are then recreated. A model the database cannot be
    /// brought to is reported with the differences' errors, and nothing is changed. The unique
    /// indices follow the model after every run.
    /// </summary>
    public class UpgradeCommand
    {
        private readonly Options _options;

        public UpgradeCommand(Options options)
        {
            _options = options;
        }

        public void Execute()
        {
            var settings = new OblatecSettings
            {
                ConnectionString = _options.ConnectionString,
                Database = { DBMS = _options.DBMS },
                Instance = { URIBase = _options.URIBase }
            };
            var accessor = new CurrentUserAccessor();

            IDatabaseAdapter adapter;
            IDatamodelCodegenDatabase codegen;
            if (_options.DBMS == "SQLSERVER")
            {
                adapter = new SqlServerAdapter(settings, _options.Model, accessor);
                codegen = new DatamodelCodegenSqlServer(settings);
            }
            else
            {
                adapter = new SqliteAdapter(settings, _options.Model, accessor);
                codegen = new DatamodelCodegenSqlite(settings);
            }

            using (adapter)
            {
                var actual = adapter.LoadDatabaseTables();
                if (!actual.Tables.Any())
                {
                    Run(adapter, codegen.InitializeDatabase(_options.Model));
                    Run(adapter, codegen.GenerateIndices(_options.Model.Tables));
                    return;
                }

                var differences = new DatamodelDifferences(_options.Model, actual, _options.DBMS, adapter);
                if (differences.Errors.Any())
                    throw new UserMessageException(ErrorCode.NONE, differences.Errors);
                if (_options.DryRun)
                    return;

                if (!differences.AreCompatible)
                {
                    new DynamicUpgrade(adapter, codegen, differences, _options.Model).Execute();
                    if (!_options.SkipViews)
                        Run(adapter, codegen.GenerateViews(_options.Model.Views));
                }
                Run(adapter, codegen.GenerateIndices(_options.Model.Tables));
            }
        }

        private void Run(IDatabaseAdapter adapter, string sql)
        {
            if (!string.IsNullOrEmpty(_options.ScriptFile))
                System.IO.File.AppendAllText(_options.ScriptFile, sql);
            adapter.ExecuteMultiStatementSql(sql);
        }
    }
}
