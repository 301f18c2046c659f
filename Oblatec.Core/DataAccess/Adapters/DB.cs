/*
 * Groups string constants into nested static classes for access scopes, access types and database
 * kinds, so callers compare against shared names instead of literals.
 */
using System.ComponentModel.DataAnnotations.Schema;
namespace Oblatec.Core.DataAccess.Adapters
{
    public static class DB
    {
        //SQL statements uses AccessScope based Joins
        public static class AccessScope
        {
            public const string None = "None";
            public const string All = "All";
            public const string Admin = "Admin";
            public const string User = "User";
            public const string Department = "Department";
            public const string Project = "Project";
            public const string DataManager = "DataManager";
        }

        //Entity AccessTypes based CRUD related and SELECT
        public static class AccessType
        {
            public const string Read = "Read";
            public const string Write = "Write";
            /// <summary>
            /// Same text as AccessScope.None, so a bare "None" string alone does not tell which set
            /// it came from.
            /// </summary>
            public const string None = "None";

        }

        /// <summary>
        /// Unlike the other two groups, these values are uppercase rather than matching the
        /// constant name.
        /// </summary>
        public static class Type
        {
            public const string Oracle = "ORACLE";
            public const string Sqlserver = "SQLSERVER";
            public const string Mysql = "MYSQL";
            public const string Postgresql = "POSTGRESQL";
            public const string Sqlite = "SQLITE";
        }
    }
}
