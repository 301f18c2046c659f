using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Database.Upgrader.Commands
{
    /// <summary>
    /// What the upgrade works on: the DDL connection, the DBMS (SQLITE or SQLSERVER) and the model
    /// the database must match. A script file, when given, receives every statement run.
    /// </summary>
    public class Options
    {
        public Options(string connectionString, string dbms, string scriptFile, Datamodel model, bool dryRun, string uriBase, bool skipViews)
        {
            ConnectionString = connectionString;
            DBMS = dbms;
            ScriptFile = scriptFile;
            Model = model;
            DryRun = dryRun;
            URIBase = uriBase;
            SkipViews = skipViews;
        }

        public string ConnectionString { get; }
        public string DBMS { get; }
        public string ScriptFile { get; }
        public Datamodel Model { get; }
        /// <summary>
        /// Compares only; nothing is changed.
        /// </summary>
        public bool DryRun { get; }
        public string URIBase { get; }
        /// <summary>
        /// Leaves the views as they are after an upgrade.
        /// </summary>
        public bool SkipViews { get; }
    }
}
