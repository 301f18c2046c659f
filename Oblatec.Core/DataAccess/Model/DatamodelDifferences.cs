/*
 * Compares an expected datamodel against an actual one and sorts each gap into missing tables,
 * missing sequences, missing columns or changed columns, plus error messages for changes that
 * cannot be applied as they stand. The constructor runs the whole comparison, so every list is
 * filled once construction returns. Tables are walked from the expected model, then the columns of
 * each table that was found, and each column is checked for size, nullability, primary key and the
 * type named for the configured database. An optional adapter lets some checks ask the live
 * database whether a table holds rows; without one every table is treated as having rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.DataAccess.Adapters;

namespace Oblatec.Core.DataAccess.Model
{
    public class DatamodelDifferences
    {
        private readonly string _databaseType;
        /// <summary>
        /// Used only for row counts. When null, the checks that depend on a table holding rows
        /// assume it does, so they report their error.
        /// </summary>
        private readonly IDatabaseAdapter _adapter;
        private readonly Datamodel _expected;
        private readonly Datamodel _actual;

        /// <summary>
        /// Errors is not read here, but every error path in CompareColumns also adds the column to
        /// MissingColumns or DifferentColumns, so any error already makes this false.
        /// </summary>
        public bool AreCompatible => MissingColumns.Count == 0 && MissingTables.Count == 0
                                                               && MissingSequences.Count == 0
                                                               && DifferentColumns.Count == 0;

        public List<Datamodel.Table> MissingTables { get; set; } = new List<Datamodel.Table>();
        public List<Datamodel.Column> MissingColumns { get; set; } = new List<Datamodel.Column>();
        /// <summary>
        /// Holds expected tables whose IDIsGeneratedSequence flag differs from the actual table's,
        /// in either direction.
        /// </summary>
        public List<Datamodel.Table> MissingSequences { get; set; } = new List<Datamodel.Table>();
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Each pair is stored as (actual, expected), in that order.
        /// </summary>
        public List<Tuple<Datamodel.Column, Datamodel.Column>> DifferentColumns { get; set; } =
            new List<Tuple<Datamodel.Column, Datamodel.Column>>();

        public DatamodelDifferences(Datamodel expected, Datamodel actual, string databaseType = "SQLSERVER", IDatabaseAdapter adapter = null)
        {
            _expected = expected;
            _actual = actual;
            _databaseType = databaseType;
            _adapter = adapter;
            Compare();
        }

        private void Compare()
        {
            foreach (var expectedTable in _expected.Tables)
            {
                Datamodel.Table actualTable;
                // A lookup that throws UserMessageException is handled like a table not found, and
                // in both cases the table's columns are skipped.
                try
                {
                    actualTable = _actual.FindTable(expectedTable.Name);
                    if (actualTable == null) { MissingTables.Add(expectedTable); continue; }
                    // A sequence mismatch is only recorded; the table's columns are still compared
                    // below.
                    if (expectedTable.IDIsGeneratedSequence != actualTable.IDIsGeneratedSequence)
                    {
                        MissingSequences.Add(expectedTable);
                    }
                }
                catch (Common.UserMessageException)
                {
                    MissingTables.Add(expectedTable); continue;
                }

                CompareColumns(expectedTable, actualTable);
            }
        }

        private void CompareColumns(Datamodel.Table expectedTable, Datamodel.Table actualTable)
        {
            foreach (var expectedColumn in expectedTable.Columns)
            {
                var actualColumn = actualTable.FindColumn(expectedColumn.Name);

                if (actualColumn == null)
                {
                    // A new NOT NULL column with neither default is an error unless the adapter
                    // reports the table empty; with no adapter it is always an error. The column
                    // is listed as missing either way.
                    if (!expectedColumn.Database.AllowNull
                        && string.IsNullOrEmpty(expectedColumn.Database.UpgradeDefaultValue)
                        && string.IsNullOrEmpty(expectedColumn.DefaultValue)
                        && ((_adapter != null && Convert.ToInt64(_adapter.ExecuteScalar("SELECT COUNT(*) FROM " + expectedColumn.Table.FullName)) > 0)
                                || _adapter == null))
                    {
                        Errors.Add("New NOT NULL columns must set a Default or UpgradeDefault value in "
                                    + "the datamodel for column: " + expectedColumn.Name + " in table: " + expectedColumn.Table.FullName);
                    }

                    MissingColumns.Add(expectedColumn);
                }
                else
                {
                    string expectedType = null;
                    string actualType = null;

                    var expectedSize = expectedColumn.Database.Size;
                    var actualSize = actualColumn.Database.Size;

                    // For a database type other than these two, both type strings stay null, so
                    // types compare equal and the type checks below never fire, while sizes are
                    // still compared.
                    switch (_databaseType)
                    {
                        case "SQLSERVER":
                            expectedType = expectedColumn.Database.SqlServerType;
                            actualType = actualColumn.Database.SqlServerType;
                            // DECIMAL sizes are dropped, so neither the shrink check nor the size
                            // difference below looks at them.
                            if (expectedType == "DECIMAL")
                            {
                                expectedSize = null;
                            }

                            // Errs when the existing size is wider than the expected one: MAX
                            // against a number, or actual 200 against expected 100. An expected
                            // MAX never errs, and an empty size on either side skips the check.
                            if (!string.IsNullOrEmpty(actualSize) && !string.IsNullOrEmpty(expectedSize)
                                && ((actualSize == "MAX" && expectedSize != "MAX")
                                    || (expectedSize != "MAX" && int.Parse(actualSize) > int.Parse(expectedSize))))
                            {
                                Errors.Add("Cannot make size smaller of existing column: " + expectedColumn.Name
                                           + " in table: " + expectedColumn.Table.FullName);
                            }
                            break;
                        case "SQLITE":
                            expectedType = expectedColumn.Database.SqliteType;
                            actualType = actualColumn.Database.SqliteType;
                            // SQLite sizes are ignored entirely.
                            expectedSize = null;
                            break;
                    }

                    // A size counts as different only when an expected size remains, so actual 50
                    // against a nulled expected size (SQLite, DECIMAL) is not a difference.
                    if ((actualSize != expectedSize && expectedSize != null)
                        || actualColumn.Database.AllowNull != expectedColumn.Database.AllowNull
                        || actualColumn.Database.IsPrimaryKey != expectedColumn.Database.IsPrimaryKey
                        || actualType != expectedType)
                    {
                        DifferentColumns.Add(new Tuple<Datamodel.Column, Datamodel.Column>(actualColumn, expectedColumn));
                    }

                    // When a nullable column becomes NOT NULL, a Default or UpgradeDefault value
                    // is required.
                    if (!expectedColumn.Database.AllowNull && actualColumn.Database.AllowNull
                                                           && string.IsNullOrEmpty(expectedColumn.Database.UpgradeDefaultValue) && string.IsNullOrEmpty(expectedColumn.DefaultValue))
                    {
                        Errors.Add("Columns changed to NOT NULL must set a Default or UpgradeDefault value in "
                                    + "the datamodel for column: " + expectedColumn.Name + " in table: " + expectedColumn.Table.FullName);
                    }

                    if (actualType != expectedType)
                    {
                        // Changes among types ending in CHAR are allowed, except VARCHAR or
                        // NVARCHAR to CHAR or NCHAR on a table with rows; e.g. NVARCHAR to VARCHAR
                        // passes, VARCHAR to NCHAR on a non-empty table errs.
                        if (actualType.EndsWith("CHAR") && expectedType.EndsWith("CHAR"))
                        {
                            if (actualType.EndsWith("VARCHAR")
                                && (expectedType == "CHAR" || expectedType == "NCHAR")
                                && (_adapter == null || Convert.ToInt64(_adapter.ExecuteScalar("SELECT COUNT(*) FROM " + expectedColumn.Table.FullName)) > 0))
                            {
                                Errors.Add("Cannot change from VARCHAR to CHAR, because table is not empty: column: " + expectedColumn.Name
                                           + " in table: " + expectedColumn.Table.FullName);
                            }
                        }
                        else
                        {
                            // Any other type change of an existing column is refused.
                            Errors.Add("Cannot change type of existing column: " + expectedColumn.Name
                                   + " in table: " + expectedColumn.Table.FullName);
                        }
                    }
                }
            }
        }
    }
}
